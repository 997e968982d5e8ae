/*
 * Serializes host-side data (masters, offline commands, time intervals, texts, screen messages,
 * the clock) into controller memory tables and reads tables back, all over _CommunicationLine.
 * Builder methods lay records out with the _Definitions record layouts, usually clear the target
 * table, then call MemoryWrite. MemoryWrite and MemoryRead split a transfer into packets, and each
 * packet goes through MemoryPacketWrite or MemoryPacketRead, which reconnect, retry after
 * PacketRetryDelay and end in CheckReply. The packet helpers share the connection through
 * Reconnect/Disconnect and count each attempt in DeviceStatus. The file also runs functions and
 * Macro2 commands and polls until the controller answers again.
 */
using Fentevo.FentevoLib.ExtentionMethods;
using Fentevo.FentevoLib.Logger;
using Fentevo.FentevoLib.Definitions;
using Fentevo.FentevoLib.Locale;
using Fentevo.FentevoLib.Utils;
using PelmeRia.Definitions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Fentevo.FentevoLib.Utils.DataFormatting.DataFormatter;
using Fentevo.SDK.V9;

using PelmeRia.Controllers.Base;

namespace PelmeRia.Controllers.V9
{
    public partial class FentevoV9Controller : FentevoControllerBase
    {
        public void ClearMasters()
        {
            // PrepareMaster builds the complete master table image, which is then written from
            // offset 0.
            byte[] bufferMasters = PrepareMaster();

            // The clear must come before the write; done afterwards it would act on the freshly
            // written content.
            ClearTable(Fentevo.SDK.V9.SDKV9Table.tMasters);
            MemoryWrite(Fentevo.SDK.V9.SDKV9Table.tMasters, 0, bufferMasters);

            Log(Message.DEBUG, "Masters written.", "ClearMasters", DeviceId);
        }

        public void SetOfflineCommands(int systemId, List<PelmeRiaOfflineCommand> offlineCommands)
        {
            // One record per command plus a leading header record that holds SystemId. For
            // example, with 3 commands and a 16-byte record the buffer is 16 × 4 = 64 bytes.
            byte[] buffer = new byte[_Definitions.DefOfflineCommands.GetRecordSize() * (offlineCommands.Count + 1)];

            // The record cursor starts on the header record, and FillRecord with 0xFF runs only
            // here, before any command is written.
            _Definitions.DefOfflineCommands.FirstRecord();
            _Definitions.DefOfflineCommands.FillRecord(ref buffer, 0xFF);
            _Definitions.DefOfflineCommands.SetValue(ref buffer, "SystemId", systemId);

            foreach (PelmeRiaOfflineCommand command in offlineCommands)
            {
                // The cursor advances before writing, so command n lands in record n and record 0
                // stays the header.
                _Definitions.DefOfflineCommands.NextRecord();

                _Definitions.DefOfflineCommands.SetValue(ref buffer, "CommandId", command.CommandId);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "CommandType", command.Type);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "StatusPending", command.StatusPending);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "StatusEnqueued", command.StatusEnqueued);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "StatusFreeB2", 0);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "StatusFreeB3", 0);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "StatusFreeB4", 0);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "StatusFreeB5", 0);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "StatusFreeB6", 0);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "StatusError", command.StatusError);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "CommunicationAddress", command.CommunicationAddress);
                _Definitions.DefOfflineCommands.SetValue(ref buffer, "ControllerAddress", command.ControllerAddress);

                // Only the type-specific fields are set. Types 2 and 3 share the card-number
                // layout, and a type outside 1 to 5 gets just the common fields above.
                switch (command.Type)
                {
                    case 1:
                        _Definitions.DefOfflineCommands.SetValue(ref buffer, "GroupNumber", command.GroupNumber);
                        // CardNumber is cast to uint for every type that stores it, so the layout
                        // receives an unsigned value.
                        _Definitions.DefOfflineCommands.SetValue(ref buffer, "CardNumber", (uint)command.CardNumber);
                        break;
                    case 2:
                    case 3:
                        _Definitions.DefOfflineCommands.SetValue(ref buffer, "CardNumber", (uint)command.CardNumber);
                        break;
                    case 4:
                        _Definitions.DefOfflineCommands.SetValue(ref buffer, "NewSystemId", command.NewSystemId);
                        break;
                    case 5:
                        _Definitions.DefOfflineCommands.SetValue(ref buffer, "FunctionNumber", command.FunctionNumber);
                        break;
                }
            }

            ClearTable(Fentevo.SDK.V9.SDKV9Table.tOfflineCommands);
            MemoryWrite(Fentevo.SDK.V9.SDKV9Table.tOfflineCommands, 0, buffer);
        }

        public void SetTimeIntervals(List<PelmeRiaTimeInterval> intervals)
        {
            // The buffer has Count + 1 records. The extra record is at index 0 and is skipped by
            // the NextRecord call below, so interval n goes to record n + 1 and record 0 keeps the
            // array's zero bytes.
            byte[] buffer = new byte[_Definitions.DefTimeIntervals.GetRecordSize() * (intervals.Count + 1)];

            _Definitions.DefTimeIntervals.FirstRecord();
            _Definitions.DefTimeIntervals.NextRecord();
            foreach (PelmeRiaTimeInterval interval in intervals)
            {
                ushort IntervalFrom;
                ushort IntervalTo;

                // Validation intervals take their daily time window from ValidFrom/ValidTo; other
                // intervals use From/To.
                if (interval.isValidationInterval)
                {
                    // Packs a time as hour in the high byte and minute in the low byte. For
                    // example, 13:45 gives (13 << 8) + 45 = 0x0D2D = 3373.
                    IntervalFrom = (ushort)((interval.ValidFrom.Hour << 8) + interval.ValidFrom.Minute);
                    // An end value whose time of day is exactly midnight is stored as 0x1800,
                    // which is hour 24 and minute 0 in the same packing, so the window runs to the
                    // end of the day instead of collapsing to 00:00.
                    IntervalTo = interval.ValidTo == interval.ValidTo.Date ? (ushort)0x1800 : (ushort)((interval.ValidTo.Hour << 8) + interval.ValidTo.Minute);
                }
                else
                {
                    IntervalFrom = (ushort)((interval.From.Hour << 8) + interval.From.Minute);
                    IntervalTo = interval.To == interval.To.Date ? (ushort)0x1800 : (ushort)((interval.To.Hour << 8) + interval.To.Minute);
                }

                // Each interval record is first filled with 0xFF, so any field the layout has but
                // this loop does not set keeps that fill.
                _Definitions.DefTimeIntervals.FillRecord(ref buffer, 0xFF);
                // PackDate gets the "not used" minimum and maximum constants as second arguments,
                // for the start and end of the validity range.
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "ValidFrom", PackDate(interval.ValidFrom, fentevoNotUsedMinDate));
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "ValidTo", PackDate(interval.ValidTo, fentevoNotUsedMaxDate));
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "From", IntervalFrom);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "To", IntervalTo);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Function", interval.IntervalFunction);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Monday", interval.Monday);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Tuesday", interval.Tuesday);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Wednesday", interval.Wednesday);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Thursday", interval.Thursday);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Friday", interval.Friday);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Saturday", interval.Saturday);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Sunday", interval.Sunday);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Holiday", interval.Holiday);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "SpecialDays", 0);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "IntervalType", 0);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "SmartHouseFunction", interval.SmartHouseFunction);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "OutputsOverride", interval.OutputsOverride);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Button", interval.Button);
                _Definitions.DefTimeIntervals.SetValue(ref buffer, "Group", interval.SmartHouseTimetableGroup);

                // Moving to the next record after writing keeps the cursor one record ahead of the
                // interval just stored.
                _Definitions.DefTimeIntervals.NextRecord();
                Log(Message.DEBUG, $"Set interval {interval.Id} - From: {interval.From:HH:mm}, To: {interval.To:HH:mm}, Function: {interval.Function}", "SetTimeIntervals", DeviceId);
            }

            // The whole table is cleared and then rewritten from offset 0 with the header slot
            // included.
            ClearTable(Fentevo.SDK.V9.SDKV9Table.tTimeIntervals);
            MemoryWrite(Fentevo.SDK.V9.SDKV9Table.tTimeIntervals, 0, buffer);
        }

        public override void WaitForController(int maxTime = 30000, bool waitForControllerDelay = false)
        {
            // The optional two-second pause happens once, before the polling loop, and does not
            // count against maxTime.
            if (waitForControllerDelay)
            {
                Task.Delay(2000).Wait();
            }

            Stopwatch sw = Stopwatch.StartNew();
            // Polls until maxTime milliseconds have passed. Each pass tries to reconnect, then
            // probes the controller with a zero-length read of the parameters table.
            while (sw.IsRunning && sw.ElapsedMilliseconds < maxTime)
            {
                if (Reconnect())
                {
                    int replyStatus = _CommunicationLine.ReadTable(Address, Fentevo.SDK.V9.SDKV9Table.tParameters, 0, 0, Fentevo.SDK.V9.SDKV9Attributes.atr_NONE, _Param, 0);
                    // A status of 0 from the probe counts as the controller being back, and the
                    // method returns with no exception.
                    if (replyStatus == 0)
                    {
                        sw.Stop();
                        Log(Message.INFO, $"Is back after {sw.ElapsedMilliseconds}ms", "WaitForController", DeviceId);
                        return;
                    }
                    else
                    {
                        // A failed probe drops the connection so the next pass reconnects from
                        // scratch.
                        Disconnect();
                        Log(Message.WARNING, $"ReadTable returned {replyStatus}", "WaitForController", DeviceId);
                    }
                }
                // The sleep also runs after a failed Reconnect, so passes are spaced by
                // PacketRetryDelay whatever the failure.
                System.Threading.Thread.Sleep(PacketRetryDelay);
            }
            sw.Stop();

            Log(Message.ERROR, $"Gave up after {sw.ElapsedMilliseconds}ms", "WaitForController", DeviceId);
            // Reaching the time limit always ends in a communication exception; the method has no
            // boolean failure result.
            throw new FentevoExceptionCommunication($"Gave up on controller {DeviceId} after {sw.ElapsedMilliseconds}ms");
        }

        public void ClearTable(Fentevo.SDK.V9.SDKV9Table table)
        {
            // The reply status goes straight to CheckReply; this method does not reconnect or
            // retry.
            int replyStatus = _CommunicationLine.ClearTable(Address, table, _Param);
            CheckReply(replyStatus);
        }

        public void SetPresentCounter(int count)
        {
            // Writes the 4 bytes of the int, in BitConverter's platform byte order, at the
            // PresentCounter address inside the system status table.
            MemoryWrite(SDKV9Table.tSystemStatus, _Definitions.DefApplication.GetAddressOf("PresentCounter"), BitConverter.GetBytes(count));
        }

        public void SetTime(DateTime now, bool checkLastSetTime = false)
        {
            // Controllers without a real-time clock, and offline mode, skip the write silently.
            if (!FentevoDevices.IsRTCController(connectedControllerType))
            {
                return;
            }
            if (isOfflineMode)
            {
                return;
            }

            // TimeZoneInfo.ConvertTime interprets the input by its DateTimeKind, and Unspecified
            // values count as local time, so callers control the result through the Kind of now.
            DateTime nowInControllerTimeZone = TimeZoneInfo.ConvertTime(now, TimeZone);

            if (checkLastSetTime)
            {
                // Throttle: the write is skipped only when now falls strictly after LastSetTime
                // and less than TimeSetFrequency seconds later. With a frequency of 60 and a last
                // set at 10:00:00, a call at 10:00:30 is skipped and one at 10:01:00 writes. A
                // clock that moved backwards always writes.
                if (nowInControllerTimeZone > LastSetTime && nowInControllerTimeZone < LastSetTime.AddSeconds(TimeSetFrequency))
                {
                    return;
                }
            }
            // The record is built in the layout's own buffer through NewRecord and GetRecord,
            // unlike the table builders that fill a local array.
            _Definitions.DefDateTime.NewRecord();
            _Definitions.DefDateTime.SetValue("Year", nowInControllerTimeZone.Year);
            _Definitions.DefDateTime.SetValue("Month", nowInControllerTimeZone.Month);
            _Definitions.DefDateTime.SetValue("Day", nowInControllerTimeZone.Day);
            _Definitions.DefDateTime.SetValue("Hour", nowInControllerTimeZone.Hour);
            _Definitions.DefDateTime.SetValue("Minute", nowInControllerTimeZone.Minute);
            _Definitions.DefDateTime.SetValue("Second", nowInControllerTimeZone.Second);
            _Definitions.DefDateTime.SetValue("DayOfWeek", nowInControllerTimeZone.DayOfWeek);

            MemoryWrite(Fentevo.SDK.V9.SDKV9Table.tDateTime, 0, _Definitions.DefDateTime.GetRecord());
            // LastSetTime is updated only after MemoryWrite returns, so a write that throws does
            // not start the throttle window.
            LastSetTime = nowInControllerTimeZone;
            // The cached device time is kept rounded to whole seconds, matching the resolution of
            // the fields written above.
            connectedControllerDeviceTime = nowInControllerTimeZone.RoundTimeToSeconds();
        }

        public DateTime GetTime()
        {
            // Non-RTC controllers, a null read, or unparseable fields all return
            // FentevoDevices.DefaultTime; callers must compare against it instead of expecting an
            // exception.
            if (!FentevoDevices.IsRTCController(connectedControllerType))
            {
                return FentevoDevices.DefaultTime;
            }

            // checkReplyLength is false here, so a reply whose length differs from the record size
            // is accepted as-is.
            byte[] buffer = MemoryPacketRead(Fentevo.SDK.V9.SDKV9Table.tDateTime, 0, _Definitions.DefDateTime.GetRecordSize(), PacketRetryCount, SDKV9Attributes.atr_NONE, false);
            if (buffer == null)
            {
                return FentevoDevices.DefaultTime;
            }
            else
            {
                try
                {
                    int year = Convert.ToInt32(_Definitions.DefDateTime.GetValue(buffer, "Year"));
                    int month = Convert.ToInt32(_Definitions.DefDateTime.GetValue(buffer, "Month"));
                    int day = Convert.ToInt32(_Definitions.DefDateTime.GetValue(buffer, "Day"));
                    int hour = Convert.ToInt32(_Definitions.DefDateTime.GetValue(buffer, "Hour"));
                    int minute = Convert.ToInt32(_Definitions.DefDateTime.GetValue(buffer, "Minute"));
                    int second = Convert.ToInt32(_Definitions.DefDateTime.GetValue(buffer, "Second"));

                    // The DateTime constructor throws on out-of-range fields such as month 0 or
                    // day 32, and the catch below turns that into DefaultTime after logging the
                    // raw bytes in hex.
                    return new DateTime(year, month, day, hour, minute, second);
                }
                catch
                {
                    Log(Message.WARNING, $"Invalid date time data: {Convert.ToHexString(buffer)}", "GetTime", DeviceId, 3);
                    return FentevoDevices.DefaultTime;
                }
            }
        }

        public override byte[] MemoryRead(SDKV9Table table, int offset, int length, TaskProgress? progress = null)
        {
            // A chunk size of 0 is passed to GetPacketLength, which picks the packet size.
            return MemoryRead(table, offset, length, PacketRetryCount, 0, progress);
        }
        byte[] MemoryRead(SDKV9Table table, int offset, int length, int retry, int chunkSize, TaskProgress? progress = null)
        {
            Log(Message.DEBUG, $"MemoryRead IN table:{table} offset:{offset} length:{length}", "MemoryRead", DeviceId);

            MemoryStream ms = new MemoryStream();
            byte[] packetBuffer;

            int packetLength = GetPacketLength(chunkSize);

            // Splits the read into full packets plus one remainder packet. For example, length
            // 1000 with packetLength 256 makes 3 full reads at offsets 0, 256 and 512, then a
            // 232-byte read at 768.
            int packetCount = length / packetLength;
            for (int i = 0; i < packetCount; i++)
            {
                packetBuffer = MemoryPacketRead(table, offset + (i * packetLength), packetLength, retry, 0, true);
                ms.Write(packetBuffer, 0, packetBuffer.Length);
                // Progress is reported before each full packet's share is counted, so the values
                // run 0, 33, 66 in that example and 100 comes only from Complete.
                progress?.Report(100 * i / packetCount);
            }

            if (length % packetLength > 0)
            {
                // The remainder read also demands an exact-length reply, so a short final packet
                // fails the same way as a full one.
                packetBuffer = MemoryPacketRead(table, offset + (packetCount * packetLength), length % packetLength, retry, 0, true);
                ms.Write(packetBuffer, 0, packetBuffer.Length);
            }

            // Completion is judged by the assembled byte count matching the requested length.
            if (ms.Length == length)
                progress?.Complete();
            else
                progress?.Fail();

            return ms.ToArray();
        }
        byte[] MemoryPacketRead(SDKV9Table table, int offset, int length)
        {
            return MemoryPacketRead(table, offset, length, PacketRetryCount, SDKV9Attributes.atr_NONE, true);
        }
        byte[] MemoryPacketRead(SDKV9Table table, int offset, int length, int retry, SDKV9Attributes atr, bool checkReplyLength)
        {
            byte[]? replyData = null;
            int replyStatus = (int)CommunicationError.NotSent;

            // Makes at most retry + 1 attempts. A failed Reconnect ends the loop immediately
            // without using the remaining attempts.
            for (int i = 0; i <= retry; i++)
            {
                if (Reconnect() == false)
                {
                    replyStatus = (int)CommunicationError.ReconnectFailed;
                    DeviceStatus.PacketNumErrorInc();
                    break;
                }

                replyStatus = _CommunicationLine.ReadTable(Address, table, (uint)offset, (uint)length, atr, _Param, CalcTableAccessKey(table));
                // The reply status doubles as the reply byte count. An attempt succeeds when it is
                // non-negative and, if checkReplyLength is set, equal to the requested length.
                if (replyStatus >= 0 && (!checkReplyLength || replyStatus == length))
                {
                    // Reply bytes are fetched only on success, so replyData stays null when every
                    // attempt fails.
                    _CommunicationLine.GetReplyData(replyStatus, ref replyData);
                    DeviceStatus.PacketNumOKInc();
                    break;
                }
                else
                {
                    Disconnect();
                    DeviceStatus.PacketNumErrorInc();
                    Log(Message.ERROR, $"ReadTable returned {replyStatus} expected {length} retry count {retry - i} on address {Address}", "MemoryPacketWrite", DeviceId);
                }

                // A non-negative but wrong-length status becomes LengthMismatch, so CheckReply
                // sees an error code instead of a byte count. A successful attempt has already
                // left the loop and never reaches this.
                if (replyStatus >= 0 && replyStatus != length)
                {
                    replyStatus = (int)CommunicationError.LengthMismatch;
                }
                // The sleep is skipped after the last attempt, so a failure is reported without an
                // extra delay.
                if (i < retry) System.Threading.Thread.Sleep(PacketRetryDelay);
            }
            // CheckReply gets the status of the last attempt only.
            CheckReply(replyStatus);

            return replyData;
        }
        public override void MemoryWrite(SDKV9Table table, int offset, byte[] memory, TaskProgress? progress = null)
        {
            // The public overload uses chunk size 0 and the default retry count.
            MemoryWrite(table, offset, memory, 0, progress);
        }
        void MemoryWrite(SDKV9Table table, int offset, byte[] memory, int chunkSize, TaskProgress? progress = null)
        {
            MemoryWrite(table, offset, memory, PacketRetryCount, chunkSize, progress);
        }
        void MemoryWrite(SDKV9Table table, int offset, byte[] memory, int retry, int chunkSize, TaskProgress? progress = null)
        {
            Log(Message.DEBUG, $"MemoryWrite IN table:{table} offset:{offset} length:{memory.Length}", "MemoryRead", DeviceId);

            byte[] packetBuffer;

            int packetLength = GetPacketLength(chunkSize);

            // Same packet split as MemoryRead. A 1000-byte buffer with packetLength 256 goes out
            // as 3 packets of 256 and one of 232, each at its own offset from the start.
            int packetCount = memory.Length / packetLength;
            for (int i = 0; i < packetCount; i++)
            {
                packetBuffer = FentevoByteTable.GetSubArray(memory, i * packetLength, packetLength);
                // Each packet is written with attribute atr_NONE and the caller's retry count; a
                // packet that still fails after CheckReply stops the remaining packets.
                MemoryPacketWrite(table, Convert.ToUInt32(offset + (i * packetLength)), packetBuffer, retry, 0);
                progress?.Report(100 * i / packetCount);
            }

            if (memory.Length % packetLength > 0)
            {
                packetBuffer = FentevoByteTable.GetSubArray(memory, packetCount * packetLength, memory.Length % packetLength);
                MemoryPacketWrite(table, Convert.ToUInt32(offset + (packetCount * packetLength)), packetBuffer, retry, 0);
            }
            // Complete is reported unconditionally once every packet call has returned.
            progress?.Complete();
        }
        void MemoryPacketWrite(SDKV9Table table, uint offset, byte[] memory)
        {
            MemoryPacketWrite(table, offset, memory, PacketRetryCount, SDKV9Attributes.atr_NONE);
        }
        void MemoryPacketWrite(SDKV9Table table, uint offset, byte[] memory, int retry, SDKV9Attributes atr)
        {
            int replyStatus = (int)CommunicationError.NotSent;

            // Same retry pattern as MemoryPacketRead, but any non-negative status counts as
            // success because no length is checked.
            for (int i = 0; i <= retry; i++)
            {
                if (Reconnect() == false)
                {
                    replyStatus = (int)CommunicationError.ReconnectFailed;
                    DeviceStatus.PacketNumErrorInc();
                    break;
                }

                // The access key is recalculated on every attempt, so each retry carries a key
                // from the clock at that moment.
                replyStatus = _CommunicationLine.WriteTable(Address, table, offset, Convert.ToUInt32(memory.Length), memory, atr, _Param, CalcTableAccessKey(table));
                if (replyStatus >= 0)
                {
                    DeviceStatus.PacketNumOKInc();
                    break;
                }
                else
                {
                    Disconnect();
                    DeviceStatus.PacketNumErrorInc();
                    Log(Message.ERROR, $"WriteTable returned {replyStatus} retry count {retry - i} on address {Address}", "MemoryPacketWrite", DeviceId);
                }

                if (i < retry) System.Threading.Thread.Sleep(PacketRetryDelay);
            }
            CheckReply(replyStatus);
        }

        void MemoryPacketReWrite(SDKV9Table table, uint offset, byte[] memory)
        {
            MemoryPacketReWrite(table, offset, memory, PacketRetryCount, false, false);
        }
        void MemoryPacketReWrite(SDKV9Table table, uint offset, byte[] memory, int retry, bool writeBack, bool wait)
        {
            // writeBack selects atr_WRBACK; otherwise the rewrite uses no attribute.
            SDKV9Attributes atr = SDKV9Attributes.atr_NONE;
            if (writeBack) atr = SDKV9Attributes.atr_WRBACK;
            int replyStatus = (int)CommunicationError.NotSent;

            for (int i = 0; i <= retry; i++)
            {
                if (Reconnect() == false)
                {
                    replyStatus = (int)CommunicationError.ReconnectFailed;
                    DeviceStatus.PacketNumErrorInc();
                    break;
                }

                // ReWriteTable is called without an access key, unlike WriteTable.
                replyStatus = _CommunicationLine.ReWriteTable(Address, table, offset, Convert.ToUInt32(memory.Length), memory, atr, _Param);
                if (replyStatus >= 0)
                {
                    DeviceStatus.PacketNumOKInc();
                    break;
                }
                else
                {
                    Disconnect();
                    DeviceStatus.PacketNumErrorInc();
                    Log(Message.ERROR, $"ReWriteTable returned {replyStatus} retry count {retry - i} on address {Address}", "MemoryPacketWrite", DeviceId);
                }

                if (i < retry) System.Threading.Thread.Sleep(PacketRetryDelay);
            }

            CheckReply(replyStatus);

            // When wait is set, the controller is polled with WaitForController's defaults after a
            // successful CheckReply.
            if (wait)
                WaitForController();
        }

        uint CalcTableAccessKey(SDKV9Table table)
        {
            uint key = 0;

            // Only the keyboard password table and the single credit command table get a key;
            // every other table gets 0.
            if (table == SDKV9Table.tPasswordKeyboard || table == SDKV9Table.tSingleCreditCommand)
            {
                // Calculate access key
                DateTime rightNow = DateTime.Now;

                // Upper part: table value × current second + current year, shifted left by 16.
                // With table value 7, second 10 and year Y, that gives (70 + Y) << 16.
                key = (uint)((int)table * rightNow.Second + rightNow.Year);
                key <<= 16;
                // Lower part: minute × day × table value, added without masking. In the example,
                // minute 30 on day 15 gives 30 × 15 × 7 = 3150. Products above 65535 carry into
                // the upper 16 bits.
                key += (uint)(rightNow.Minute * rightNow.Day * (int)table);
            }

            return key;
        }

        void WriteKeys(int offset, byte[] data)
        {
            // Older firmware takes the key bytes as a rewrite of the master cards table; newer
            // firmware takes them through the security command.
            if (IsLegacyWriteKeys())
            {
                MemoryPacketReWrite(SDKV9Table.tMasterCards, (uint)offset, data);
            }
            else
            {
                int replyStatus = _CommunicationLine.Security(Address, SDKV9SecSubcommands.tucSC_MasterTabItem, (uint)offset, Convert.ToUInt16(data.Length), data, SDKV9Attributes.atr_NONE, _Param);
                CheckReply(replyStatus);
            }
        }

        bool IsLegacyWriteKeys()
        {
            // The threshold depends on the model string, and any model not listed falls to the
            // last threshold.
            return connectedControllerModel switch
            {
                "9Y0" => connectedControllerVersion < 90726,
                "9Y1" or "9Y2" => connectedControllerVersion < 90827,
                _ => connectedControllerVersion < 90843,
            };
        }

        public void WriteTexts(List<string> texts)
        {
            FentevoUnicodeEncoding unicode = new FentevoUnicodeEncoding();
            // Each text goes through Truncate(80) and gets a trailing null character, and all of
            // them are concatenated into one encoded buffer with no per-text padding.
            byte[] bufferTexts = texts.SelectMany(t => unicode.GetBytes(t.Truncate(80) + "\0")).ToArray();

            ClearTable(Fentevo.SDK.V9.SDKV9Table.tTextScreen);
            MemoryWrite(Fentevo.SDK.V9.SDKV9Table.tTextScreen, 0, bufferTexts);
        }

        public void DisplayText(FentevoDisplayText displayData)
        {
            _Definitions.DefScreenText.NewRecord();

            _Definitions.DefScreenText.SetValue("Seconds", (byte)displayData.Duration);
            _Definitions.DefScreenText.SetValue("WriteToScreen", 1);
            _Definitions.DefScreenText.SetValue("PosX", 0);
            _Definitions.DefScreenText.SetValue("PosY", 0);
            _Definitions.DefScreenText.SetValue("Clear", 1);
            _Definitions.DefScreenText.SetValue("BuzzerPulse", (byte)displayData.BuzzerPulse);
            _Definitions.DefScreenText.SetValue("BuzzerPause", (byte)displayData.BuzzerPause);
            _Definitions.DefScreenText.SetValue("BuzzerRepeat", (byte)displayData.BuzzerRepeat);
            _Definitions.DefScreenText.SetValue("Color", 0);

            // Unicode is used only when the setting's value is the exact string "true".
            bool enableUnicode = InitSettings.Get("EnableUnicode", true) == "true";
            byte[] textData = displayData.GetBytes(connectedControllerDescriptor, enableUnicode, CommunicationProtocol.Protocol9);
            _Definitions.DefScreenText.SetValue("Text", textData);

            byte[] buffer = _Definitions.DefScreenText.GetRecord();
            // When the record is larger than MaximumPayloadSize, the tail is written first at
            // offset MaximumPayloadSize and the head last at offset 0. A 300-byte record with a
            // maximum of 240 sends 60 bytes at 240, then 240 bytes at 0.
            if (buffer.Length > MaximumPayloadSize)
            {
                byte[] extraPayload = new byte[buffer.Length - MaximumPayloadSize];
                Array.Copy(buffer, MaximumPayloadSize, extraPayload, 0, buffer.Length - MaximumPayloadSize);
                MemoryWrite(Fentevo.SDK.V9.SDKV9Table.tSmartScreen, MaximumPayloadSize, extraPayload);

                extraPayload = new byte[MaximumPayloadSize];
                Array.Copy(buffer, 0, extraPayload, 0, MaximumPayloadSize);
                MemoryWrite(Fentevo.SDK.V9.SDKV9Table.tSmartScreen, 0, extraPayload);
            }
            else
                MemoryWrite(Fentevo.SDK.V9.SDKV9Table.tSmartScreen, 0, buffer);
        }

        public void ExecuteFunction(SDKV9Functions function, SDKV9Attributes attributes = SDKV9Attributes.atr_NONE)
        {
            // The short overload sends reader 0, empty data and admin 0.
            ExecuteFunction((int)function, (int)attributes, 0, new byte[] { }, 0);
        }
        public void ExecuteFunction(int functionNumber, int functionAttributes, int readerNumber, byte[] data, int adminId)
        {
            int replyStatus;
            int i = 0;
            // Up to four attempts (i from 0 to 3). Success sets i to 4 to leave the loop, and only
            // FentevoExceptionCommunication is retried.
            while (i <= 3)
            {
                try
                {
                    // For these three function numbers, the reader is forced to 0 and a pulse
                    // function runs before the data-carrying call. A retry repeats the pulse as
                    // well.
                    if (functionNumber == 42 || functionNumber == 43 || functionNumber == 44)
                    {
                        // Convert.ToByte throws OverflowException for data longer than 255 bytes.
                        // That exception is not caught by the retry handler.
                        byte dataLength = Convert.ToByte(data.Length);

                        readerNumber = 0;

                        Log(Message.DEBUG, $"Executing FUN_PULSE before keymanager functions to open door", "ExecuteFunction", DeviceId);
                        replyStatus = _CommunicationLine.ExecuteFunction(Address, (byte)readerNumber, SDKV9Functions.fun_PULSE, _Param, SDKV9Attributes.atr_NONE);
                        CheckReply(replyStatus);
                        Log(Message.DEBUG, $"Executing keymanager function {functionNumber}", "ExecuteFunction", DeviceId);
                        replyStatus = _CommunicationLine.ExecuteFunction2(Address, (byte)readerNumber, (SDKV9Functions)functionNumber, _Param, data, dataLength, (SDKV9Attributes)functionAttributes);
                    }
                    else
                    {
                        replyStatus = _CommunicationLine.ExecuteFunction(Address, (byte)readerNumber, (SDKV9Functions)functionNumber, _Param, (SDKV9Attributes)functionAttributes);
                        Log(Message.DEBUG, $"Function = {functionNumber}, Attributes = {functionAttributes}, Reader = {readerNumber}, Admin = {adminId}", "ExecuteFunction", DeviceId);
                    }
                    CheckReply(replyStatus);

                    // The software event is generated only after CheckReply accepts the reply,
                    // using the reader number actually sent, which is 0 for the three special
                    // functions.
                    GenerateSoftwareEvent(functionNumber, readerNumber, adminId);
                    i = 4;
                }
                catch (FentevoExceptionCommunication jex)
                {
                    i++;
                    if (i > 3)
                    {
                        Log(Message.ERROR, $"ExecuteFunction failed after {3} retries. Function = {functionNumber}, Attributes = {functionAttributes}, Reader = {readerNumber}", "ExecuteFunction", DeviceId);
                        // After the fourth failed attempt the original exception is rethrown
                        // unchanged.
                        throw;
                    }
                    else
                    {
                        Log(Message.ERROR, $"ExecuteFunction failed with error: {jex.Message}, retry count {i}", "ExecuteFunction", DeviceId);
                    }
                }
            }
        }

        public override int ExecuteMacro2(int Macro2Id)
        {
            Log(Message.DEBUG, $" FentevoV9Controller ExecuteMacro2 IN  ", "ExecuteMacro2", DeviceId);
            // Macro2 is sent with no data and no attributes, and the reply status is returned
            // after CheckReply.
            int replyStatus = _CommunicationLine.ExecuteMacro2(Address, 0, (ushort)Macro2Id, 0, new byte[] { }, 0, SDKV9Attributes.atr_NONE);
            Log(Message.DEBUG, $" FentevoV9Controller ExecuteMacro2 OUT  ", "ExecuteMacro2", DeviceId);
            CheckReply(replyStatus);
            return replyStatus;
        }

        public override int ChangeMacro2(PelmeRia.Definitions.ChangeMacro2Options changeMacro2Options)
        {
            Log(Message.DEBUG, $" FentevoV9Controller ChangeMacro2 IN  ", "ChangeMacro2", DeviceId);
            byte fieldToChange = 0;
            // Multi-byte values are stored low byte first. A slider value of 0x1234 becomes 0x34,
            // 0x12.
            List<byte> value = new List<byte>();

            // Serialize sliderValue
            switch (changeMacro2Options.fieldToChange)
            {
                // attr_VALUE_U16
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.MinimumValue:
                    {
                        fieldToChange = 18;
                        // MinimumValue masks the value to 16 bits instead of converting, so higher
                        // bits are dropped without an error.
                        value.Add((byte)((changeMacro2Options.SliderValue & 0x00FF) >> 0));
                        value.Add((byte)((changeMacro2Options.SliderValue & 0xFF00) >> 8));
                    }
                    break;
                // attr_VALUE_U8
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.CameraPort1:
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.CameraPort2:
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.CameraPort3:
                    {
                        fieldToChange = 26;
                        // Convert.ToByte throws OverflowException for slider values outside 0 to
                        // 255.
                        value.Add(Convert.ToByte(changeMacro2Options.SliderValue));
                    }
                    break;
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.IfCamPort1IsInNONE:
                    {
                        fieldToChange = 26;
                        value.Add(Convert.ToByte(changeMacro2Options.SliderValue));
                    }
                    break;
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.IfCamPort1Type:
                    {
                        fieldToChange = 26;
                        value.Add(Convert.ToByte(changeMacro2Options.SliderValue));
                    }
                    break;
                // attr_VALUE_U8_U16_U16_U16_U8_U8
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.PulseDuration:
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.ExtendedHoldTime:
                    {
                        fieldToChange = 18;
                        // Builds nine bytes: four 16-bit values (switch delay, execute delay, and
                        // their second variants), each low byte first, followed by the slider
                        // value as one byte.
                        value.Add((byte)((changeMacro2Options.SwitchDelay & 0x00FF) >> 0));
                        value.Add((byte)((changeMacro2Options.SwitchDelay & 0xFF00) >> 8));
                        value.Add((byte)((changeMacro2Options.ExecuteDelay & 0x00FF) >> 0));
                        value.Add((byte)((changeMacro2Options.ExecuteDelay & 0xFF00) >> 8));
                        value.Add((byte)((changeMacro2Options.SwitchDelaySecond & 0x00FF) >> 0));
                        value.Add((byte)((changeMacro2Options.SwitchDelaySecond & 0xFF00) >> 8));
                        value.Add((byte)((changeMacro2Options.ExecuteDelaySecond & 0x00FF) >> 0));
                        value.Add((byte)((changeMacro2Options.ExecuteDelaySecond & 0xFF00) >> 8));
                        value.Add(Convert.ToByte(changeMacro2Options.SliderValue));
                    }
                    break;
                // attr_VALUE_U16_U8
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.MinInTimezone:
                    {
                        fieldToChange = 20;
                        // Convert.ToUInt16 throws OverflowException outside 0 to 65535, unlike the
                        // masking used for MinimumValue.
                        ushort originalValue = Convert.ToUInt16(changeMacro2Options.SliderValue);
                        value.Add((byte)((originalValue & 0x00FF) >> 0));
                        value.Add((byte)((originalValue & 0xFF00) >> 8));
                    }
                    break;
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.Diagnostic:
                    {
                        fieldToChange = 18;
                        ushort originalValue = Convert.ToUInt16(changeMacro2Options.SliderValue);
                        value.Add((byte)((originalValue & 0x00FF) >> 0));
                        value.Add((byte)((originalValue & 0xFF00) >> 8));
                    }
                    break;
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.FiniteStateMachine:
                    {
                        fieldToChange = 27;
                        // Zero is sent as 0x00; any other slider value is sent as 128 (0x80).
                        if (changeMacro2Options.SliderValue == 0)
                        {
                            value.Add(0x00);
                        }
                        else
                        {
                            value.Add(128);
                        }
                    }
                    break;
                case Fentevo.FentevoLib.Definitions.ChangeMacro2Fields.ifCamPortInNone:
                    {
                        fieldToChange = 26;
                        // Slider value 1 maps to 70, 3 maps to 65, and every other value maps to
                        // 66.
                        if (changeMacro2Options.SliderValue == 1)
                        {
                            value.Add(70);
                        }
                        else if (changeMacro2Options.SliderValue == 3)
                        {
                            value.Add(65);
                        }
                        else
                        {
                            value.Add(66);
                        }
                    }
                    break;
            }

            // A field enum value that matches no case still reaches the controller, with field
            // code 0 and an empty value array.
            int replyStatus = _CommunicationLine.ChangeMacro2(Address, (ushort)changeMacro2Options.Macro2Id,
                fieldToChange, value.ToArray(), SDKV9Attributes.atr_NONE);

            CheckReply(replyStatus);
            return replyStatus;
        }

        public override int FindCard(string code)
        {
            // Uses the default packet retry count.
            return FindCard(code, PacketRetryCount);
        }
    }
}
