/*
 * Tests that device record tables read back what was written. One test walks a smart-house data
 * table record by record until a zero address. The other parses a Wi-Fi scan line into an access
 * point and refuses a line of padding.
 */
using Fentevo.ISADemoApplication;
using Fentevo.SDK.V9.Tables;
using Xunit;

namespace PelmeRiaControllers.Tests
{
    public class DeviceRecordParsingTests
    {
        [Fact]
        public void SmartHouseRecordsReadPerDeviceAndEndAfterTheLoadedData()
        {
            var layout = new TblDynamicSmartHouseData();
            // The buffer holds exactly MAX_SLAVE_DEVICES records, and the read loop below stops
            // only when Address reads 0, which the test expects once the cursor passes the loaded
            // data.
            var data = new byte[layout.GetRecordSize() * TblDynamicSmartHouseData.MAX_SLAVE_DEVICES];
            layout.FirstRecord();
            for (int i = 0; i < TblDynamicSmartHouseData.MAX_SLAVE_DEVICES; i++)
            {
                // Addresses 10, 11, ... differ per record, so the final assertion proves each
                // record was read once and in order; the other fields repeat in every record.
                layout.SetValue(ref data, "Address", 10 + i);
                layout.SetValue(ref data, "TempMeasured", -25);
                layout.SetValue(ref data, "Flags_PartyMode", true);
                layout.SetValue(ref data, "Input_9", true);
                layout.NextRecord();
            }

            var table = new TblDynamicSmartHouseData();
            table.LoadData(data, 0);
            var addresses = new List<int>();
            while (table.Address > 0)
            {
                addresses.Add(table.Address);
                Assert.Equal(-25, table.TempMeasured);
                Assert.True(table.Flags_PartyMode);
                Assert.False(table.Flags_CommActive);
                Assert.True(table.Input_9);
                Assert.False(table.Input_1);
                table.NextRecord();
            }

            Assert.Equal(Enumerable.Range(10, TblDynamicSmartHouseData.MAX_SLAVE_DEVICES), addresses);
            // Read with the cursor past the data, a field gives 0 and not leftover values.
            Assert.Equal(0, table.Routine);
        }

        [Fact]
        public void WiFiScanLinesGiveTheSsidAndSkipThePadding()
        {
            Assert.True(AccessPoint.TryParse("Office net;-61;6;WPA2", out var accessPoint));
            Assert.Equal("Office net", accessPoint.SSID);
            // A line made only of NUL characters, as padding in scan data, must return false.
            Assert.False(AccessPoint.TryParse("\0\0\0\0", out _));
        }
    }
}
