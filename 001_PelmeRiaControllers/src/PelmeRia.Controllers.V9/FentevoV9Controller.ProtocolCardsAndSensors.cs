/*
 * Carries out the V9 controller's public operations on protocol cards, the key-type and text-box
 * tables, counters, event offsets, sensor logs and WiFi details by reading and writing controller
 * memory tables through MemoryRead, MemoryWrite and the _Definitions record layouts. Each
 * protocol-card operation first calls CheckProtocolCard to confirm that a card of the wanted type
 * is on the reader and to take its serial from there. It then runs a chain of
 * ExecuteProtocolCardCommand calls, often a Format of the MyCard root followed by a Write of each
 * file, and returns the last status. Sensor reads find their records either by time of day in a
 * SmartHouse30 row or through the directory table's current offset for looped tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using Fentevo.FentevoLib;
using Fentevo.FentevoLib.Definitions;
using Fentevo.FentevoLib.Prerequisites;
using Fentevo.FentevoLib.Utils;
using Fentevo.SDK;
using Fentevo.SDK.V9;
using Fentevo.SDK.V9.Tables;
using PelmeRia.Controllers.Utils;
using Fentevo.FentevoLib.Logger;
using Fentevo.Models;
using PelmeRia.Controllers.V7;

namespace PelmeRia.Controllers.V9
{
    /// <summary>
    /// Class provide for comunication with v9 controller firmware by fentevo server tables
    /// </summary>
    public partial class FentevoV9Controller : FentevoControllerBase, IFentevoController, IDisposable
    {
        /// <summary>
        /// Formats a CPB card and writes its project and RFID files. A doorId of 0 leaves the
        /// project file as the default record from CreateProtocolCardCPBProject, and a null key
        /// leaves the RFID file as the default from CreateProtocolCardCPBRFID.
        /// </summary>
        public PelmeRiaProtocolCardStatus SetProtocolCardConfiguration(ulong cardSerial, ushort projectId, ushort doorId, byte[] key)
        {
            // Door IDs from 0xFF00 (65280) upward are refused, so the highest accepted ID is
            // 65279.
            if (doorId >= 0xFF00)
            {
                throw new FentevoException($"Unassignable doorId specified {doorId} (max. 65279)!");
            }

            // Only a CPB card passes this check. The serial the reader reports replaces the one
            // passed in, and that serial and card type are used for every command below.
            var status = CheckProtocolCard(cardSerial, ProtocolCardType.CPB);
            var cardType = status.CardType;
            cardSerial = status.CardSerial;

            var cardDataCpbProject = CreateProtocolCardCPBProject();
            var cardDataCpbRFID = CreateProtocolCardCPBRFID();

            if (doorId != 0)
            {
                cardDataCpbProject = SerializeProtocolCardCPBProject(projectId, doorId);
            }

            if (key != null)
            {
                cardDataCpbRFID = SerializeProtocolCardCPBRFID(projectId, key);
            }

            // The order is fixed: Format wipes the MyCard root, and the two FixedRecord files are
            // then written onto the empty card. A failing step throws, so a later write never runs
            // after an earlier failure, and the status of the last write is returned.
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Format, ProtocolCardApplication.MyCard, ProtocolCardFile.MyCardRoot, ProtocolCardFileType.Fixed);
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, ProtocolCardApplication.MyCard, ProtocolCardFile.CPBProject, ProtocolCardFileType.FixedRecord, ref cardDataCpbProject);
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, ProtocolCardApplication.MyCard, ProtocolCardFile.CPBRFIDData, ProtocolCardFileType.FixedRecord, ref cardDataCpbRFID);

            return status;
        }

        /// <summary>
        /// Reads back the project file of a CPB card and accepts it only if its project code and
        /// door ID match the arguments and its serial number is not 0. The three checks run in that
        /// order, each with its own message, and serialNumber receives the value read from the
        /// card.
        /// </summary>
        public PelmeRiaProtocolCardStatus WaitForProtocolCardConfiguration(ulong cardSerial, ushort projectId, ushort doorId, out uint serialNumber)
        {
            var status = CheckProtocolCard(cardSerial, ProtocolCardType.CPB);
            var cardType = status.CardType;
            cardSerial = status.CardSerial;

            // The buffer is sized to one project record and is passed by ref, so the Read command
            // returns the card's file contents through it.
            byte[] cardDataCpbProject = new byte[_Definitions.DefCardDataCPBProject.GetRecordSize()];

            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Read, ProtocolCardApplication.MyCard, ProtocolCardFile.CPBProject, ProtocolCardFileType.FixedRecord, ref cardDataCpbProject);

            ushort prjId = (ushort)_Definitions.DefCardDataCPBProject.GetValue(cardDataCpbProject, nameof(_Definitions.DefCardDataCPBProject.RWCDCPBProjectCode));
            ushort drId = (ushort)_Definitions.DefCardDataCPBProject.GetValue(cardDataCpbProject, nameof(_Definitions.DefCardDataCPBProject.RWCDCPBProjectDoorID));
            serialNumber = (uint)_Definitions.DefCardDataCPBProject.GetValue(cardDataCpbProject, nameof(_Definitions.DefCardDataCPBProject.RWCDCPBProjectSerialNumber));

            if (prjId != projectId)
            {
                throw new FentevoException($"Configuration card with different project code!");
            }

            if (drId != doorId)
            {
                throw new FentevoException($"Configuration card with different door ID!");
            }

            if (serialNumber == 0)
            {
                throw new FentevoException($"Configuration card not used!");
            }

            return status;
        }

        /// <summary>
        /// Turns a CPB card into an OSS system card of the given type. The card's data file is read
        /// first so that its Code can go into the new OSS info record. The MyCard root is then
        /// formatted and the info, data, event and blacklist files are written in that order.
        /// </summary>
        public PelmeRiaProtocolCardStatus SetProtocolCardSystemCardType(ulong cardSerial, ProtocolCardSystemCardType systemCardType)
        {
            var status = CheckProtocolCard(cardSerial, ProtocolCardType.CPB);
            var cardType = status.CardType;
            cardSerial = status.CardSerial;

            byte[] cardData = new byte[_Definitions.DefCardData.GetRecordSize()];

            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Read, ProtocolCardApplication.MyCardDATA, ProtocolCardFile.Data, ProtocolCardFileType.FixedRecord, ref cardData);

            // The Code taken from the existing data file is the only field carried over into the
            // new OSS files.
            PelmeRiaProtocolCardData rwCardData = DeserializeProtocolCardData(cardType, cardData);

            byte[] cardDataOssInfo = SerializeProtocolCardOSSInfo(rwCardData.Code);
            byte[] cardDataOssData = SerializeProtocolCardOSSData(systemCardType);
            byte[] cardDataOssEvent = SerializeProtocolCardOSSEvent();
            byte[] cardDataOssBlacklist = SerializeProtocolCardOSSBlacklist();

            // The Format runs only after all four OSS records have been built from the values read
            // above.
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Format, ProtocolCardApplication.MyCard, ProtocolCardFile.MyCardRoot, ProtocolCardFileType.Fixed);
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, ProtocolCardApplication.MyCard, ProtocolCardFile.OSSInfo, ProtocolCardFileType.Fixed, ref cardDataOssInfo);
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, ProtocolCardApplication.MyCard, ProtocolCardFile.OSSData, ProtocolCardFileType.FixedRecord, ref cardDataOssData);
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, ProtocolCardApplication.MyCard, ProtocolCardFile.OSSEvent, ProtocolCardFileType.FixedRecord, ref cardDataOssEvent);
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, ProtocolCardApplication.MyCard, ProtocolCardFile.OSSBlacklist, ProtocolCardFileType.FixedRecord, ref cardDataOssBlacklist);

            return status;
        }

        /// <summary>
        /// Reads the OSS card ID of a CPB card and then formats the MyCard root. The returned
        /// cardData has only CodeOSS filled in; every other field keeps its default.
        /// </summary>
        public PelmeRiaProtocolCardStatus ChangeProtocolCardKeyOnCard(ulong cardSerial, out PelmeRiaProtocolCardData cardData)
        {
            var status = CheckProtocolCard(cardSerial, ProtocolCardType.CPB);
            var cardType = status.CardType;
            cardSerial = status.CardSerial;

            byte[] cardDataOssIfo = new byte[_Definitions.DefCardDataOSSInfo.GetRecordSize()];
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Read, ProtocolCardApplication.MyCard, ProtocolCardFile.OSSInfo, ProtocolCardFileType.Fixed, ref cardDataOssIfo);

            // The card-ID bytes are reversed before BitConverter reads the first four of them. On
            // a little-endian host, field bytes 12 34 56 78 become 78 56 34 12 and give
            // 0x12345678, a big-endian reading of the field's last four bytes.
            byte[] cardId = ((byte[])_Definitions.DefCardDataOSSInfo.GetValue(cardDataOssIfo, nameof(_Definitions.DefCardDataOSSInfo.RWCDOSSInfoCardID))).Reverse().ToArray();
            cardData = new PelmeRiaProtocolCardData();
            cardData.CodeOSS = BitConverter.ToUInt32(cardId, 0);

            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Format, ProtocolCardApplication.MyCard, ProtocolCardFile.MyCardRoot, ProtocolCardFileType.Fixed);

            return status;
        }

        /// <summary>
        /// Reads and deserializes the data file of a card of any type. For a CPB card it also reads
        /// the OSS info file and adds its card ID as CodeOSS.
        /// </summary>
        public PelmeRiaProtocolCardStatus GetProtocolCardData(ulong cardSerial, out PelmeRiaProtocolCardData cardData)
        {
            var status = CheckProtocolCard(cardSerial, ProtocolCardType.Any);
            var cardType = status.CardType;
            cardSerial = status.CardSerial;

            byte[] cardDataNew = new byte[_Definitions.DefCardData.GetRecordSize()];
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Read, ProtocolCardApplication.MyCardDATA, ProtocolCardFile.Data, ProtocolCardFileType.FixedRecord, ref cardDataNew);
            cardData = DeserializeProtocolCardData(cardType, cardDataNew);

            if (cardType == ProtocolCardType.CPB)
            {
                byte[] cardDataOssIfo = new byte[_Definitions.DefCardDataOSSInfo.GetRecordSize()];
                // The OSS read may fail with AuthenticationErrororCardNotExists, and that error is
                // caught so the data already read is still returned. Any other card error is
                // rethrown, and the error code comes from the Data["ProtocolCardError"] entry that
                // WaitForProtocolCardStatus sets.
                try
                {
                    status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Read, ProtocolCardApplication.MyCard, ProtocolCardFile.OSSInfo, ProtocolCardFileType.Fixed, ref cardDataOssIfo);
                }
                catch (FentevoException ex)
                {
                    if ((ProtocolCardError)ex.Data["ProtocolCardError"] != ProtocolCardError.AuthenticationErrororCardNotExists)
                        throw;
                }
                // Decoded the same way as in ChangeProtocolCardKeyOnCard, from whatever the buffer
                // holds after the read or the tolerated error.
                byte[] cardId = ((byte[])_Definitions.DefCardDataOSSInfo.GetValue(cardDataOssIfo, nameof(_Definitions.DefCardDataOSSInfo.RWCDOSSInfoCardID))).Reverse().ToArray();
                cardData.CodeOSS = BitConverter.ToUInt32(cardId, 0);
            }

            return status;
        }

        /// <summary>
        /// Serializes cardData and writes it to the MyCardDATA data file of a card of any type,
        /// returning the status of that single write.
        /// </summary>
        public PelmeRiaProtocolCardStatus SetProtocolCardData(ulong cardSerial, PelmeRiaProtocolCardData cardData)
        {
            var status = CheckProtocolCard(cardSerial, ProtocolCardType.Any);
            var cardType = status.CardType;
            cardSerial = status.CardSerial;

            byte[] cardDataNew = SerializeProtocolCardData(cardData);
            status = ExecuteProtocolCardCommand(true, cardSerial, cardType, ProtocolCardCommand.Write, ProtocolCardApplication.MyCardDATA, ProtocolCardFile.Data, ProtocolCardFileType.FixedRecord, ref cardDataNew);

            return status;
        }


        /// <summary>
        /// Rebuilds the whole KeyTypes record from the KeyType_1 to KeyType_127 settings and writes
        /// it in one MemoryWrite, so a key with no setting is written as enabled 255 with function
        /// 0. A setting of -1 gives enabled 254 and function 255. A positive setting is stored as
        /// setting + 64, for example KeyType_5 = 3 becomes function 67. Settings of 0 or below -1
        /// are treated like a missing one.
        /// </summary>
        public void SetKeyTypes(FentevoData settings)
        {
            Log(Message.DEBUG, "Table KeyTypes cleared", "SetData", DeviceId);

            byte[] buffer = new byte[_Definitions.DefKeyTypes.GetRecordSize()];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0;
            }
            // Keys run from 1 to 127; key 0 is never written by this loop.
            for (int i = 1; i <= 128-1; i++)
            {
                byte keyType = 0;
                int keyFunction = 0;
                if (settings.ContainsKey("KeyType_" + i))
                {
                    keyFunction = Convert.ToInt32(settings.Get("KeyType_" + i));

                }
                byte keyEnabled = 255;
                if (keyFunction == -1)
                {
                    keyEnabled = 254;
                    keyType = 255;
                }
                else if (keyFunction > 0)
                {
                    // Convert.ToByte throws for a setting above 255, and the addition of 64 is
                    // kept in a byte.
                    keyType = Convert.ToByte(keyFunction);
                    keyType += 64;
                }
                _Definitions.DefKeyTypes.SetValue(ref buffer, "KeyType" + i + "Enabled", keyEnabled);
                _Definitions.DefKeyTypes.SetValue(ref buffer, "KeyType" + i + "Function", keyType);

            }
            MemoryWrite(SDKV9Table.KeyTypes, 0, buffer);
            Log(Message.DEBUG, $"{nameof(SetKeyTypes)} completed!", nameof(SetKeyTypes), DeviceId);
        }

        /// <summary>
        /// Get smart house sensor data
        /// </summary>
        /// <returns>Data</returns>
        public List<SensorDataValue> GetSmartHouseSensorData(MeasuringQuantities table, int variableRow, int recOffset)
        {

            Log(Message.DEBUG, "GetSmartHouseSensorData IN", nameof(GetSmartHouseSensorData), DeviceId);

            var smartHouseData = new TblSensors();

            int recordSize = smartHouseData.GetRecordSize();

            var parsedData = new List<ushort>();

            // The time is taken once, so the read window and the timestamps below both use the
            // same minute.
            var date = DateTime.Now.AddMinutes(-3);

            byte[] data;

            if (recOffset > 0)
            {
                // Each sample takes 2 bytes, so recSize is a byte count.
                int recSize = recOffset * 2;

                // Each variable row begins at a multiple of the table's initial offset.
                int initialOffsetInTable = smartHouseData.GetInitialTableOffset() * variableRow;

                var minutes = (int)date.TimeOfDay.TotalMinutes;
                minutes *= 2;

                // The window ends with the sample of the current minute, which lies at byte
                // minutes*2. For example, at 10:00 (600 minutes) with recOffset 10, dataOffset is
                // 1200 + 2 - 20 = 1182, which covers samples 591 to 600.
                var dataOffset = minutes + 2 - recSize;

                // A negative start means the window reaches back past midnight. At 00:05 with
                // recOffset 10, today's part is 12 bytes (minutes 0 to 5) and the other 8 bytes
                // come from the end of the row. The data then holds today's samples first and the
                // previous day's after them.
                if (dataOffset < 0)
                {
                    var todayRecSize = minutes + 2;

                    var nightRecSize = recSize - todayRecSize;

                    byte[] parts = MemoryRead(SDKV9Table.SmartHouse30, initialOffsetInTable, todayRecSize);
                    byte[] rest = MemoryRead(SDKV9Table.SmartHouse30, initialOffsetInTable + recordSize - nightRecSize, nightRecSize);

                    data = new byte[recSize];
                    Buffer.BlockCopy(parts, 0, data, 0, todayRecSize);
                    Buffer.BlockCopy(rest, 0, data, todayRecSize, nightRecSize);

                }
                else
                {
                    data = MemoryRead(SDKV9Table.SmartHouse30, initialOffsetInTable + dataOffset, recSize);
                }
            }
            else
            {
                // The whole row is read. Samples after the current minute still hold the previous
                // day's values, and the reordering below moves them to the front.
                int initialOffsetInTable = smartHouseData.GetInitialTableOffset() * variableRow;

                data = MemoryRead(SDKV9Table.SmartHouse30, initialOffsetInTable, recordSize);

            }

            Log(Message.DEBUG, "GetSmartHouseSensorData - VariableRow:" + variableRow + ",Read:" + data.Length, nameof(GetSmartHouseSensorData), DeviceId);

            // todayMinutes counts the samples from midnight up to the current minute, capped by
            // the sample count. The remaining samples, from byte todayMinutes*2 onward, belong to
            // the previous day. In the 00:05 example that gives 6 today, 4 yesterday and
            // yesterdayStartIndex 12.
            var sampleCount = data.Length / 2;
            var minutesFromMidnight = (int)date.TimeOfDay.TotalMinutes;
            var todayMinutes = Math.Min(sampleCount, minutesFromMidnight + 1);

            var yesterdayMinutes = sampleCount - todayMinutes;

            var yesterdayStartIndex = (sampleCount * 2) - (yesterdayMinutes * 2);

            Log(Message.DEBUG, "GetSmartHouseSensorData - yesterdayMinutes:" + yesterdayMinutes + ",yesterdayStartIndex:" + yesterdayStartIndex, nameof(GetSmartHouseSensorData), DeviceId);

            // Yesterday data
            for (int i = yesterdayStartIndex; i < data.Length; i += 2)
            {
                // The high byte comes second; the mask keeps the low 12 bits, 0 to 4095.
                ushort rawSensorData = (ushort)((data[i + 1] << 8) + data[i]);
                ushort sensorData = (ushort)(rawSensorData & 0xFFF);

                parsedData.Add(sensorData);
            }
            Log(Message.DEBUG, "GetSmartHouseSensorData - YesterdayData:" + parsedData.Count + ",WithValues:" + parsedData.Where(x => x > 0).Count(), nameof(GetSmartHouseSensorData), DeviceId);

            // Today data
            for (int i = 0; i < yesterdayStartIndex; i += 2)
            {
                ushort rawSensorData = (ushort)((data[i + 1] << 8) + data[i]);
                ushort sensorData = (ushort)(rawSensorData & 0xFFF);

                parsedData.Add(sensorData);
            }

            Log(Message.DEBUG, "GetSmartHouseSensorData - AllData:" + parsedData.Count + ",WithValues:" + parsedData.Where(x => x > 0).Count(), nameof(GetSmartHouseSensorData), DeviceId);

            var smartHouseDestinationData = new List<SensorDataValue>();

            // The timestamps count back from date, so the last entry falls at date. In the 00:05
            // example the 10 entries run from 23:56 to 00:05.
            var time = date.AddMinutes(-(parsedData.Count - 1));

            for (int i = 0; i < parsedData.Count; i++)
            {
                ushort sensorValue = parsedData[i];

                double value = 0;

                // A raw 0 stays 0; any other sample is scaled by a tenth, for example 235 becomes
                // 23.5.
                if (sensorValue != 0)
                {
                    value = sensorValue / 10.0;
                }

                var timeOfData = time.AddMinutes(i);

                var entry = new SensorDataValue
                {
                    Value = value,
                    Time = timeOfData,
                    MeasuringQuantity = table,
                };

                smartHouseDestinationData.Add(entry);
            }

            // The per-entry debug log is written only for windowed reads, not for whole rows.
            if (recOffset > 0)
            {

                Log(Message.DEBUG, "GetSmartHouseSensorData - Data for variableRow:" + variableRow, nameof(GetSmartHouseSensorData), DeviceId);

                foreach (var item in smartHouseDestinationData)
                {
                    Log(Message.DEBUG, "GetSmartHouseSensorData - Time=" + item.Time + ", Value=" + item.Value + ", MeasuringQuantity=" + item.MeasuringQuantity, nameof(GetSmartHouseSensorData), DeviceId);
                }

            }

            Log(Message.DEBUG, "GetSmartHouseSensorData OUT", nameof(GetSmartHouseSensorData), DeviceId);

            return smartHouseDestinationData;
        }

        /// <summary>
        /// Get sensor data
        /// </summary>
        /// <param name="table">Measuring quantity name</param>
        /// <param name="recOffset">Offset to latest record (-1=previous, 0=latest)</param>
        public PelmeRiaSensorData GetSensorData(MeasuringQuantities table, int recOffset)
        {
            Log(Message.DEBUG, "GetSensorData IN", nameof(GetSensorData), DeviceId);
            PelmeRiaSensorData result = new PelmeRiaSensorData();
            // Read current data position
            int offset = getTableCurrentRecord(table, _Definitions.DefSensorRecord.GetRecordSize());
            // A negative offset, either an uninitialized directory entry or a current offset
            // smaller than one record, returns an empty result rather than null.
            if (offset < 0)
            {
                Log(Message.DEBUG, "Can't read sensor data, table " + table + " not initialized", nameof(GetSensorData), DeviceId);
                return result;
            }

            // A negative recOffset steps back that many records from the latest one, and null is
            // returned when the latest record is the first in the table. A positive recOffset is
            // ignored.
            if (recOffset < 0)
            {
                if (offset < _Definitions.DefSensorRecord.GetRecordSize())
                {
                    return null;
                }
                offset = offset + recOffset * _Definitions.DefSensorRecord.GetRecordSize();
            }

            // Read data
            var data = MemoryRead(table, offset, _Definitions.DefSensorRecord.GetRecordSize());

            var year = Convert.ToInt32((UInt16)_Definitions.DefSensorRecord.GetValue(data, nameof(_Definitions.DefSensorRecord.Year)));
            var month = (byte)_Definitions.DefSensorRecord.GetValue(data, nameof(_Definitions.DefSensorRecord.Month));
            var day = (byte)_Definitions.DefSensorRecord.GetValue(data, nameof(_Definitions.DefSensorRecord.Day));
            var hour = (byte)_Definitions.DefSensorRecord.GetValue(data, nameof(_Definitions.DefSensorRecord.Hour));
            var minute = (byte)_Definitions.DefSensorRecord.GetValue(data, nameof(_Definitions.DefSensorRecord.Minute));

            // The epoch is the fallback: components that do not form a valid date throw inside the
            // try, and dates before 1970 are forced to throw as well. Both cases end up at the
            // epoch.
            result.DateCreated = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            
            try
            {
                result.DateCreated = new DateTime(year, month, day, hour, minute, 0);
                if (result.DateCreated < new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                    throw new ApplicationException();
            }
            catch
            {
                result.DateCreated = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
            result.MeasurementInterval = (byte)_Definitions.DefSensorRecord.GetValue(data, nameof(_Definitions.DefSensorRecord.MeasureInterval));

            result.MinValue = Convert.ToInt32((UInt16)_Definitions.DefSensorRecord.GetValue(data, nameof(_Definitions.DefSensorRecord.MinValue)));
            result.MaxValue = Convert.ToInt32((UInt16)_Definitions.DefSensorRecord.GetValue(data, nameof(_Definitions.DefSensorRecord.MaxValue)));
            result.TableName = table;

            byte[] measurements = (byte[])_Definitions.DefSensorRecord.GetValue(data, nameof(_Definitions.DefSensorRecord.Measurements));
            // A one-field layout of a single 2-byte word is stepped record by record through the
            // measurements array with NextRecord.
            var db = new FentevoByteTable(true);
            db.Add("Measurement", new FentevoByteTableItem(0, FentevoDataTypes.WORD, 2, 0xFF));

            db.FirstRecord();

            // The first slot belongs to midnight of the record's date. Each later slot is
            // MeasurementInterval minutes on, so with 15 minutes slot 4 is 01:00.
            var t = result.DateCreated.Date;

            for (int i = 0; i < (measurements.Length / 2); ++i)
            {
                int measurement = Convert.ToInt32(db.GetValue(measurements, "Measurement"));
                // 0xFFFF marks an empty slot. It is skipped, but the time still advances, so later
                // values keep their own slot times.
                if (measurement < 0xFFFF)
                {
                    KeyValuePair<DateTime, int> entry = new KeyValuePair<DateTime, int>(t, measurement);
                    result.Measurements.Add(entry);
                }
                t = t.AddMinutes(result.MeasurementInterval);
                db.NextRecord();
            }

            Log(Message.DEBUG, "GetSensorData OUT", nameof(GetSensorData), DeviceId);

            return result;
        }

        /// <summary>
        /// Gets sensor current status
        /// </summary>
        /// <returns></returns>
        public FentevoData GetSensorCurrentData()
        {
            // Copies every item of the sensor status layout, as a string keyed by its item name,
            // from the record at OFFSET_APPLICATION_SENSORS of the Sensors table.
            FentevoData result = new FentevoData();

            // Read data
            var data = MemoryRead(SDKV9Table.Sensors, FentevoV9Definitions.OFFSET_APPLICATION_SENSORS, _Definitions.DefSensorStatus.GetRecordSize());
            foreach (var item in _Definitions.DefSensorStatus.GetTableItems())
            {
                result.Set(item.Key, _Definitions.DefSensorStatus.GetValueAsString(data, item.Key));
            }
            return result;
        }

        /// <summary>
        /// Get striped offset to current record in looped table
        /// </summary>
        /// <param name="table">Looped table</param>
        /// <param name="recordSize">Record size</param>
        /// <returns></returns>
        private int getTableCurrentRecord(SDKV9Table table, int recordSize)
        {
            // Checks table offset in directory
            int directoryItemOffset = (int)table * _Definitions.DefDirectory.GetRecordSize();

            // Reads one item from the directory
            var entry = MemoryRead(SDKV9Table.Directory, directoryItemOffset, _Definitions.DefDirectory.GetRecordSize());
            // An entry of all 0xFF bytes means the table has no position yet, and -1 is returned.
            if (JUtils.CheckAllBytes(entry, 0xFF))
            {
                return -1;
            }
            // CurrentOffset points past the last record written, so subtracting one record size
            // gives the start of the latest record; the result can be negative.
            int offset = Convert.ToInt32(
                _Definitions.DefDirectory.GetValue(entry, nameof(_Definitions.DefDirectory.CurrentOffset))) - recordSize;
            return offset;
        }

        /// <summary>
        /// Set comm crypto key
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="progress"></param>
        public bool SetCommCryptoKey(byte[] key, TaskProgress progress = null)
        {
            // Called before the checks, which read connectedControllerType and
            // connectedControllerVersion.
            GetConnectedControllerType();

            if (connectedControllerType == ControllerType.V9)
            {
                // Versions are compared as single integers, 90706 standing for 9.7.6 as the
                // message says. V9 needs at least that; every other type needs 90733 (9.7.33).
                if (connectedControllerVersion < 90706) 
                {
                    throw new FentevoException("SetCommCryptoKey is not supported on firmware version < 9.7.6!");
                }
            }
            else
            {
                if (connectedControllerVersion < 90733)
                {
                    throw new FentevoException("SetCommCryptoKey is not supported on firmware version < 9.7.33!");
                }
            }

            // With no key, RWCardKjd is written instead.
            if (key == null) key = RWCardKjd;

            var address = _Definitions.DefKeys.GetAddressOf("KeyV9Current");
            var length = _Definitions.DefKeys.GetLengthOf("KeyV9Current");

            // As in SetKey, the key is zero-padded to the length of its KeyV9Current slot, and a
            // longer key throws before anything is written. The method returns true or throws.
            if (key.Length > length)
            {
                throw new FentevoException("Current V9 communication key is too long!");
            }

            var data = new byte[length];
            Buffer.BlockCopy(key, 0, data, 0, key.Length);

            WriteKeys(address, data);

            return true;
        }

        /// <summary>
        /// Returns maximum count of outputs determined by commercial name or -1, if there are outputs or
        /// maximum count cannot be determined
        /// </summary>
        /// <returns></returns>
        public int GetCommercialNameMaxOutputs()
        {
            // The count comes only from the configured descriptor's commercial name, and only once
            // commercial-name data has been read from the controller; otherwise it is -1.
            if (connectedControllerCommercialNameData != null && configuredControllerDescriptor is not null)
            {
                var control = configuredControllerDescriptor.commercialName;
                if (control is not null)
                {
                    return control.Outputs;
                }
            }

            return -1;
        }

        public bool HasCommercialName()
        {
            return connectedControllerCommercialNameData != null;
        }

        /// <summary>
        /// Adds or removes the counter text box (type byte 8) so that the FormatTextBoxes table
        /// matches connectedControllerShowCounterData, and writes nothing when they already agree.
        /// It reads 24 records, walks them in 16-byte steps and stops at the first record whose
        /// type byte is 0xFF.
        /// </summary>
        private void SetCounterShownData()
        {
            Log(Message.DEBUG, "IN", nameof(SetCounterShownData), "");
            byte[] data = MemoryRead(SDKV9Table.FormatTextBoxes, 0,
                _Definitions.DefFormatTextBox.GetRecordSize()*24);
            List<KeyValuePair<int, byte[]>> inputSettings = new List<KeyValuePair<int, byte[]>>();
            bool counterShown = false;
            for (int offset = 0; offset < data.Length;)
            {
                byte[] record = data.Skip(offset).Take(16).ToArray();
                if (record[0] == 0xFF) break;
                if (record[0] == 8) counterShown = true;
                inputSettings.Add(new KeyValuePair<int, byte[]>(record[0], record));
                offset += 16;
            }
            // inputCount is taken before any removal, so a dropped counter box leaves a trailing
            // record that stays all 0xFF.
            int inputCount = inputSettings.Count;
            if (counterShown && !connectedControllerShowCounterData)
            {
                inputSettings.RemoveAll(cr => cr.Key == 8);
            }
            else if (!counterShown && connectedControllerShowCounterData)
            {
                // The appended counter box has type 8, the next six bytes become its parameters,
                // position and colors, and the rest is 0xFF.
                inputSettings.Add(new KeyValuePair<int, byte[]>(8, new byte[] { 8, 0x02, 0x00, 0x00, 0x03, 0x00, 0x04, 255, 255, 255, 255, 255, 255, 255, 255, 255 }));
                inputCount++;
            }
            else
            {
                // Nothing to do
                return;
            }
            // The buffer is filled with 0xFF first, so unused records and fields the layout does
            // not set read as empty.
            data = new byte[_Definitions.DefFormatTextBox.GetRecordSize() * inputCount];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0xFF;
            }
            _Definitions.DefFormatTextBox.FirstRecord();
            // Only the first seven bytes of each kept record are written back, through the
            // layout's named fields, in the order the records were read.
            foreach (var kvp in inputSettings)
            {
                byte[] inputData = kvp.Value;
                _Definitions.DefFormatTextBox.SetValue(ref data, "Type", inputData[0]);
                _Definitions.DefFormatTextBox.SetValue(ref data, "Parameter0", inputData[1]);
                _Definitions.DefFormatTextBox.SetValue(ref data, "Parameter1", inputData[2]);
                _Definitions.DefFormatTextBox.SetValue(ref data, "PosX", inputData[3]);
                _Definitions.DefFormatTextBox.SetValue(ref data, "PosY", inputData[4]);
                _Definitions.DefFormatTextBox.SetValue(ref data, "ColorActive", inputData[5]);
                _Definitions.DefFormatTextBox.SetValue(ref data, "ColorPassive", inputData[6]);
                _Definitions.DefFormatTextBox.NextRecord();
            }
            // The write waits for the controller first, with 30000 ms passed, and then goes
            // through the base class's MemoryWrite.
            WaitForController(30000);
            base.MemoryWrite(SDKV9Table.FormatTextBoxes, 0, data);
            Log(Message.DEBUG, "Format text boxes written.", nameof(SetCounterShownData), DeviceId);
        }

        public void SetCounterValue(ushort counterId, int counterValue)
        {
            Log(Message.DEBUG, " FentevoV9Controller SetCounterValue " + counterId + " IN  ", nameof(SetCounterValue), DeviceId);
            // The counter ID is cast to a byte, so only its low 8 bits reach the controller, and
            // CheckReply handles the reply status.
            var replyStatus = _CommunicationLine.SetCounter(this.Address, _Param, (byte)counterId, counterValue);
            CheckReply(replyStatus);
            Log(Message.DEBUG, " FentevoV9Controller SetCounterValue " + counterId + " OUT  ", nameof(SetCounterValue), DeviceId);
        }

        public void SetEventOffset(int offset)
        {
            Log(Message.DEBUG, "Set event offset to " + offset + " IN", nameof(SetEventOffset), DeviceId);

            // Builds an Execute record for ChangeEventOffsets on reader 1. Only the flag for the
            // last event offset is set, and the new-event offset is written as 0 with its flag
            // cleared.
            byte[] longAccessBuffer = new byte[_Definitions.DefExecute.GetRecordSize()];
            _Definitions.DefExecute.SetValue(ref longAccessBuffer, nameof(_Definitions.DefExecute.Reader), 1);
            _Definitions.DefExecute.SetValue(ref longAccessBuffer, nameof(_Definitions.DefExecute.Function), SDKV9Functions.ChangeEventOffsets);
            _Definitions.DefExecute.SetValue(ref longAccessBuffer, nameof(_Definitions.DefExecute.FlagsSetNewEventOffset), false);
            _Definitions.DefExecute.SetValue(ref longAccessBuffer, nameof(_Definitions.DefExecute.FlagsSetLastEventOffset), true);
            _Definitions.DefExecute.SetValue(ref longAccessBuffer, nameof(_Definitions.DefExecute.NewEventOffset), 0);
            _Definitions.DefExecute.SetValue(ref longAccessBuffer, nameof(_Definitions.DefExecute.LastEventOffset), offset);
            base.MemoryWrite(SDKV9Table.Execute, 0, longAccessBuffer);

            Log(Message.DEBUG, "Set event offset to " + offset + " OUT", nameof(SetEventOffset), DeviceId);
        }

        public PhysicalAddress GetWiFiMacAddress()
        {
            // A missing commercial name counts the same as one without WiFi.
            if (connectedControllerCommercialName?.HasWiFi != true)
                return PhysicalAddress.None;

            // 17 bytes is the text form of a MAC address, six hex pairs joined by five colons.
            byte[]? buffer = MemoryPacketRead(SDKV9Table.userMemory7, 32, 17);
            
            if (buffer is null)
            {
                Log(Message.DEBUG, "WiFi MAC address unavailable, buffer is null", nameof(GetWiFiMacAddress), DeviceId);
                return PhysicalAddress.None;
            }
            
            string s = Encoding.UTF8.GetString(buffer);

            // Převedení dvojteček na pomlčky a velká písmena
            string s2 = s.ToUpperInvariant().Replace(':', '-');

            // The upper-cased, dash-separated form, such as A4-CF-12-0B-33-7E, is what
            // PhysicalAddress.Parse accepts. Text that still fails to parse is logged and gives
            // PhysicalAddress.None.
            try
            {
                return PhysicalAddress.Parse(s2);
            }
            catch
            {
                Log(Message.DEBUG, "Unable to parse WiFi MAC address: " + s2, nameof(GetWiFiMacAddress), DeviceId);
                return PhysicalAddress.None;
            }
        }

        /// <summary>
        /// Returns the SSID text from user memory, or an empty string when the controller has no
        /// WiFi, the read returns nothing, or the 16 bytes are all 0x00 or all 0xFF.
        /// </summary>
        public string GetWiFiSsid()
        {
            if (connectedControllerCommercialName?.HasWiFi != true)
                return string.Empty;

            byte[]? buffer = MemoryPacketRead(SDKV9Table.userMemory7, 33, 16);
            
            if (buffer is null)
            {
                Log(Message.DEBUG, "WiFi SSID unavailable, buffer is null", nameof(GetWiFiMacAddress), DeviceId);
                return string.Empty;
            }

            if (buffer.All(b => b == 0))
                return string.Empty;

            if (buffer.All(b => b == 0xFF))
                return string.Empty;

            // A shorter SSID is padded with NUL bytes, which are trimmed from the end after
            // decoding.
            string ssid = Encoding.UTF8.GetString(buffer);

            // Trim null characters
            return ssid.TrimEnd('\0');
        }
    }
}
