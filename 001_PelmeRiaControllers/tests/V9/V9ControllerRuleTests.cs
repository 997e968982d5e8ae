/*
 * Tests the V9 controller's input limits, configuration and firmware checks, protocol-card, WiFi
 * and key validation, and how reply codes become communication errors or retries. Each test gets a
 * controller and its simulated device from Connected, which takes a model, firmware minor and
 * build, commercial name, family and settings. The test then drives the controller and inspects
 * the device's tables, its Cleared list or its function log.
 */
using System.Net.NetworkInformation;
using Fentevo.Models;
using Fentevo.SDK.V9;
using PelmeRia.Controllers.V9;
using PelmeRia.Definitions;
using PelmeRia.Stubs;
using Xunit;
using static PelmeRia.Controllers.Tests.V9ControllerTests;

namespace PelmeRia.Controllers.Tests
{
    /// <summary>The rules, branches and error paths that the V9 jobs rest on.</summary>
    public class V9ControllerRuleTests
    {
        /// <summary>
        /// Every entry is on reader 1, and the alternative function, interval function and macros
        /// keep their default of 0.
        /// </summary>
        private static PelmeRiaUser User(int card, IEnumerable<(int Interval, int Function)> intervals) => new PelmeRiaUser
        {
            CardID = card.ToString(),
            Intervals = intervals.Select(i => new PelmeRiaUserTimeInterval { Reader = 1, TimeInterval = i.Interval, Function = i.Function }).ToList(),
        };

        /// <summary>
        /// Registers one time interval for each (interval, function) pair the users hold, keyed
        /// with zeros in the last three places; a repeated pair overwrites the same key.
        /// </summary>
        private static ControllerSetDataOptions Options(IEnumerable<PelmeRiaUser> users)
        {
            var options = new ControllerSetDataOptions { Users = users.ToList() };
            foreach (var interval in options.Users.SelectMany(u => u.Intervals))
                options.Intervals[Tuple.Create(interval.TimeInterval, interval.Function, 0, 0, 0)] = new PelmeRiaTimeInterval { Id = interval.TimeInterval };
            return options;
        }

        [Fact]
        public void SetDataRefusesEveryLimitBeforeTheDeviceIsWritten()
        {
            // Each case is built to trip only its own check. Here 1025 users each get function u
            // on interval 1, so no two users share an entry set and each forms its own structure.
            // The last case gives 65 users 255 intervals each, which is 16575 time records; 255
            // also stays under the 256 that the single-structure case refuses.
            var cases = new (string Message, ControllerSetDataOptions Options)[]
            {
                ("Too many users", new ControllerSetDataOptions { Users = Enumerable.Range(1, 32769).Select(i => new PelmeRiaUser()).ToList() }),
                ("Too many auto structures", new ControllerSetDataOptions { AutomaticFunctions = Enumerable.Range(1, 1025).Select(i => new PelmeRiaAutomaticFunction()).ToList() }),
                ("Too many time intervals (", Options(new[] { User(1, Enumerable.Range(1, 1025).Select(i => (i, 1))) })),
                ("Too many time intervals in a single structure", Options(new[] { User(1, Enumerable.Range(1, 256).Select(i => (i, 1))) })),
                ("Too many structures", Options(Enumerable.Range(1, 1025).Select(u => User(u, new[] { (1, u) })))),
                ("Too many time records", Options(Enumerable.Range(1, 65).Select(u => User(u, Enumerable.Range(1, 255).Select(i => (i, u)))))),
            };
            foreach (var (message, options) in cases)
            {
                var (controller, device) = Connected();
                var ex = Assert.Throws<FentevoExceptionBadData>(() => controller.SetData(options));
                Assert.StartsWith(message, ex.Message);
                // An empty Cleared list shows that the refusal came before anything on the device
                // was erased.
                Assert.Empty(device.Cleared);
            }
        }

        [Fact]
        public void SetDataRefusesAConfiguredTypeThatIsNotTheConnectedOne()
        {
            var (controller, device) = Connected();
            var (other, _) = Connected("2TRM");
            // The controller set up for another model is attached to the first device's line, so
            // the two types do not match.
            other.SetCommunicationLine(device);

            var ex = Assert.Throws<Exception>(() => other.SetData(new ControllerSetDataOptions()));

            Assert.Contains("does not match", ex.Message);
            Assert.Empty(device.Cleared);
        }

        [Fact]
        public void SetDataTakesTheIdTypeFromTheFlagsOnOldFirmware()
        {
            // On this firmware the id type comes from the flags. Keypad wins over Mobile and
            // IDType, giving 5. Mobile alone gives 6. A bare IDType of 9 falls back to 1, the card
            // type.
            var (controller, device) = Connected(minor: 5, build: 22);
            controller.SetData(new ControllerSetDataOptions
            {
                Users = { new PelmeRiaUser { CardID = "1", Keypad = true, Mobile = true, IDType = 9 }, new PelmeRiaUser { CardID = "2", Mobile = true }, new PelmeRiaUser { CardID = "3", IDType = 9 } },
            });

            // The first 96 bytes of the users table are read and decoded with DefUsers to get the
            // IdType of rows 0 to 2.
            byte[] users = device.Table(SDKV9Table.Users, 0, 96);
            Assert.Equal(new object[] { (byte)5, (byte)6, (byte)1 }, new[] { 0, 1, 2 }.Select(r => Value(Defs.DefUsers, users, "IdType", r)));
        }

        [Fact]
        public void CardKeysAreRefusedWhenTooLongOrWithoutACurrentKey()
        {
            var (controller, device) = Connected();
            // GetSettings runs before the key calls.
            controller.GetSettings();
            byte[] custom = Enumerable.Repeat((byte)1, 32).ToArray();

            // A 33-byte current 3PRO key is too long. A new key with no current key is "not
            // selected". A 17-byte last argument fails as KeyThirdParty.
            Assert.Equal("Current 3PRO card key is too long!", Assert.Throws<FentevoException>(() => controller.SetProtocolCardKeys(new byte[33], null, null, null, null)).Message);
            Assert.Equal("Current 3PRO card key is not selected!", Assert.Throws<FentevoException>(() => controller.SetProtocolCardKeys(null, custom, null, null, null)).Message);
            Assert.Equal("Key KeyThirdParty is too long!", Assert.Throws<FentevoException>(() => controller.SetProtocolCardKeys(custom, null, null, null, new byte[17])).Message);
            controller.SetProtocolCardKeys(custom, custom, null, custom, null);
            // After the successful call, the 32-byte key sits at the KeyMobile address of the
            // tMasterCards table.
            Assert.Equal(custom, device.Table(SDKV9Table.tMasterCards, Defs.DefKeys.GetAddressOf("KeyMobile"), 32));
        }

        [Fact]
        public void ProtocolCardCommandsRefuseAMissingOrWrongCard()
        {
            var (controller, device) = Connected();

            // No card has been placed yet, so the first command fails before any card-type check.
            Assert.StartsWith("No protocol card", Assert.Throws<FentevoException>(() => controller.FormatProtocolCard(0)).Message);
            device.PutCard(ProtocolCardType.MIFARE, 3);
            Assert.Contains("not CPB", Assert.Throws<FentevoException>(() => controller.SetProtocolCardSystemCardType(3, ProtocolCardSystemCardType.ServiceKey)).Message);
            // A MIFARE card at 3 is refused for the system-card type, and door id 0xFF00 is
            // refused as unassignable.
            Assert.StartsWith("Unassignable doorId", Assert.Throws<FentevoException>(() => controller.SetProtocolCardConfiguration(3, 1, 0xFF00, null)).Message);
            device.PutCard(ProtocolCardType.CPB, 4);
            Assert.Equal("Undefined protocol card type.", Assert.Throws<FentevoException>(() => controller.InitializeProtocolCard(4, true, true, ProtocolCardPurpose.Normal, new PelmeRiaProtocolCardData())).Message);
            // GetProtocolCardData reports its cause as a ProtocolCardError in the exception's Data
            // rather than only in the message.
            var ex = Assert.Throws<FentevoException>(() => controller.GetProtocolCardData(4, out _));
            Assert.Equal(ProtocolCardError.AuthenticationErrororCardNotExists, ex.Data["ProtocolCardError"]);
        }

        [Fact]
        public void WaitForProtocolCardConfigurationRefusesAnotherProjectDoorOrAnUnusedCard()
        {
            var (controller, device) = Connected();
            device.PutCard(ProtocolCardType.CPB, 8);
            // The card is configured with project 7 and door 3. Waiting with those same values
            // reports that the card was not used. Changing the project to 6 or the door to 2 gives
            // the matching mismatch text.
            controller.SetProtocolCardConfiguration(8, 7, 3, null);

            Assert.Equal("Configuration card not used!", Assert.Throws<FentevoException>(() => controller.WaitForProtocolCardConfiguration(8, 7, 3, out _)).Message);
            Assert.Equal("Configuration card with different project code!", Assert.Throws<FentevoException>(() => controller.WaitForProtocolCardConfiguration(8, 6, 3, out _)).Message);
            Assert.Equal("Configuration card with different door ID!", Assert.Throws<FentevoException>(() => controller.WaitForProtocolCardConfiguration(8, 7, 2, out _)).Message);
        }

        [Fact]
        public void WiFiSettingsAreRefusedWhenMissingOrTooLong()
        {
            // A model with WiFi and a commercial name is used, and GetSettings runs before the
            // WiFi update is tried.
            var (controller, _) = Connected("9Y1", commercialName: "PRW", family: 2);
            controller.GetSettings();
            // An empty SSID or password is reported as missing. A 33-character SSID and a
            // 65-character password are reported as too long.
            var cases = new (string Ssid, string Password, string Message)[]
            {
                ("", "secret", "WiFi SSID is missing!"),
                ("Home", "", "WiFi password is missing!."),
                (new string('s', 33), "secret", "WiFi SSID is too long!"),
                ("Home", new string('p', 65), "WiFi password is too long!"),
            };
            foreach (var (ssid, password, message) in cases)
                Assert.Equal(message, Assert.Throws<FentevoException>(() => controller.UpdateWiFiSettings(new FentevoData { { "WifiSSID", ssid }, { "WifiPassword", password } })).Message);
        }

        [Fact]
        public void WiFiIsEmptyWithoutWiFiAndCommercialNameAbsentWithoutOne()
        {
            // The default controller has no WiFi, so the queries return an empty list,
            // PhysicalAddress.None and an empty SSID rather than throwing.
            var (controller, _) = Connected();
            controller.GetSettings();
            var (unnamed, _) = Connected(minor: 7, build: 40, commercialName: null);
            unnamed.GetSettings();

            Assert.Empty(controller.GetWiFiAccessPoints());
            Assert.Equal(PhysicalAddress.None, controller.GetWiFiMacAddress());
            Assert.Equal("", controller.GetWiFiSsid());
            Assert.False(unnamed.HasCommercialName());
            // With no commercial name, the maximum-outputs query returns -1.
            Assert.Equal(-1, unnamed.GetCommercialNameMaxOutputs());
        }

        [Fact]
        public void CommCryptoKeyNeedsItsFirmwareAndASlotLongEnough()
        {
            var (oldFirmware, _) = Connected(minor: 7, build: 5);
            var (controller, _) = Connected();

            // Firmware 7.5 is refused with a text naming the 9.7.6 threshold before the key length
            // is looked at; on the default firmware a 33-byte key is too long.
            Assert.Contains("< 9.7.6", Assert.Throws<FentevoException>(() => oldFirmware.SetCommCryptoKey(new byte[16])).Message);
            Assert.Equal("Current V9 communication key is too long!", Assert.Throws<FentevoException>(() => controller.SetCommCryptoKey(new byte[33])).Message);
        }

        [Fact]
        public void TimeIsNotSetOnModelsWithoutAClockNorOffline()
        {
            var (reader, readerDevice) = Connected("PR91");
            reader.GetSettings();
            // Offline mode is switched on through the OfflineMode setting.
            var (offline, offlineDevice) = Connected(settings: new[] { ("OfflineMode", "true") });
            offline.GetSettings();

            reader.SetTime(new DateTime(2024, 1, 1));
            offline.SetTime(new DateTime(2024, 1, 1));

            // Neither SetTime wrote anything: all 8 bytes of tDateTime keep their 0xFF fill, and
            // GetTime on the PR91 gives FentevoDevices.DefaultTime.
            Assert.All(readerDevice.Table(SDKV9Table.tDateTime, 0, 8), b => Assert.Equal(0xFF, b));
            Assert.All(offlineDevice.Table(SDKV9Table.tDateTime, 0, 8), b => Assert.Equal(0xFF, b));
            Assert.Equal(FentevoDevices.DefaultTime, reader.GetTime());
        }

        [Fact]
        public void SensorDataOfAnUninitialisedTableOrAMissingPreviousRecordIsEmpty()
        {
            var (controller, device) = Connected();

            // With no record size in the directory, the sensor table gives an empty measurement
            // list.
            Assert.Empty(controller.GetSensorData(SDKV9Table.Sensors, 0).Measurements);
            // Writing the record size into the Sensors entry of the directory makes the table
            // usable, so index -1 then tests the missing-previous-record path, which returns null.
            device.SetTable(SDKV9Table.Directory, (int)SDKV9Table.Sensors * Defs.DefDirectory.GetRecordSize(), BitConverter.GetBytes(Defs.DefSensorRecord.GetRecordSize()));
            Assert.Null(controller.GetSensorData(SDKV9Table.Sensors, -1));
        }

        [Fact]
        public void ChangeControllerAddressChecksTheAddress()
        {
            var (controller, device) = Connected("PR91");

            // Addresses 0 and 40 are refused, and the device keeps its address 5.
            Assert.Throws<FentevoExceptionBadData>(() => controller.ChangeControllerAddress(0));
            Assert.Throws<FentevoExceptionBadData>(() => controller.ChangeControllerAddress(40));
            Assert.Equal(5, device.Address);
        }

        [Fact]
        public void CheckReplyTurnsErrorCodesIntoCommunicationTexts()
        {
            // A reply of 0 passes silently. The expected texts show -100005 as SocketError 5 and
            // -200003 as SerialPortError 3. The Timeout code -2 is named, and -7 gets no name.
            FentevoV9Controller.CheckReply(0);
            var cases = new (int Reply, string Text)[]
            {
                (-100005, "Communication error -100005 (SocketError 5)!"),
                (-200003, "Communication error -200003 (SerialPortError 3)!"),
                ((int)CommunicationError.Timeout, "Communication error -2 (Timeout)!"),
                (-7, "Communication error -7!"),
            };
            foreach (var (reply, text) in cases)
                Assert.Equal(text, Assert.Throws<FentevoExceptionCommunication>(() => FentevoV9Controller.CheckReply(reply)).Message);
        }

        [Fact]
        public void CommunicationErrorsAreRetriedUntilTheDeviceStaysAway()
        {
            var (controller, device) = Connected();

            // Three dropped exchanges are absorbed by retries for both Reset and GetSettings, but
            // four make Identify fail.
            device.DropNext = 3;
            controller.Reset();
            device.DropNext = 3;
            Assert.Equal("9Y0", controller.GetSettings()["Model"]);
            device.DropNext = 4;
            Assert.Throws<FentevoExceptionCommunication>(() => controller.Identify());
            device.Away = true;
            // Once the device stays away, WaitForController gives up with a communication error.
            Assert.StartsWith("Gave up on controller", Assert.Throws<FentevoExceptionCommunication>(() => controller.WaitForController(50)).Message);
            // The function log holds only ResetDevice, so the Identify that failed never reached
            // the device.
            Assert.Equal(new[] { SDKV9Functions.ResetDevice }, device.Functions.Select(f => f.Function));
        }
    }
}
