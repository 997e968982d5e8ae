/*
 * Tests FentevoV7Controller against a FentevoV7Device that holds its memory in a byte array. V7Rig
 * joins the two, configures and connects the controller, and exposes the device memory, so each
 * test can write through the controller and check bytes at the addresses FentevoV7Definitions
 * gives, or preload memory and check what the controller reads. Models follow two paths: REG7 and
 * KEY7 use the V7 tables, while 2TRM uses the V9 settings, names, screen and master tables. Some
 * tests check state that lasts across calls, such as duplicate-event memory and address changes.
 */
using System.Text;
using Fentevo.FentevoLib.Utils;
using Fentevo.SDK.V9;
using PelmeRia.Controllers;
using PelmeRia.Controllers.V7;
using PelmeRia.Definitions;
using PelmeRia.Stubs;
using Xunit;
using D = PelmeRia.Controllers.V7.FentevoV7Definitions;

namespace PelmeRiaControllers.Tests.V7
{
    /// <summary>A V7 controller joined to its stand-in device, as the library's caller joins them.</summary>
    public class V7Rig
    {
        /// <summary>
        /// GetSettings reports this as the device time, compared as round-trip "o" text, so it
        /// carries no fraction of a second.
        /// </summary>
        public static readonly DateTime DeviceTime = new DateTime(DateTime.Now.Year, 3, 4, 5, 6, 7);
        /// <summary>
        /// Used only to compute addresses and record sizes for the assertions.
        /// </summary>
        public readonly D Defs = new D();
        public readonly FentevoV7Device Device;
        public readonly FentevoV7Controller Controller = new FentevoV7Controller(1);
        /// <summary>
        /// True only for 2TRM; it sets the device's major version and the settings table
        /// SettingsAddress uses.
        /// </summary>
        public readonly bool V9;

        /// <summary>REG7 is a V7 model, 2TRM a V7-to-9 model with a screen.</summary>
        public V7Rig(string model = "REG7", int minor = 9, int build = 3, byte cardLng = 11, byte deviceAddress = 5, byte configuredAddress = 5, string configuredModel = null, string unicode = "false")
        {
            V9 = model == "2TRM";
            // Major version 9 for 2TRM and 8 otherwise, so the default rig reports version
            // "80903": major 8, minor 09, build 03. The 16 is read back as MemoryCapacity.
            Device = new FentevoV7Device(model, V9 ? 9 : 8, minor, build, 16, DeviceTime, deviceAddress);
            // Preloads the card length in the device's settings before the controller connects.
            Device.Memory[SettingsAddress("CardLng")] = cardLng;
            Controller.SetCommunicationStream(Device);
            // configuredAddress may differ from the device's address, as the WaitForController
            // test needs; PacketRetryCount is 0.
            Controller.Add(new FentevoData
            {
                ["Address"] = configuredAddress.ToString(), ["Model"] = configuredModel ?? model, ["EnableUnicode"] = unicode,
                ["PacketRetryCount"] = "0", ["PacketRetryDelay"] = "1", ["FingerSecurity"] = "2",
            });
            // The stream and the settings are in place before Connect, the same order the first
            // test follows with a second controller on this device.
            Controller.Connect();
        }

        /// <summary>
        /// On the V9 path the settings table has another base address and layout, so an item's
        /// address is the matching base plus its offset in the matching table.
        /// </summary>
        public int SettingsAddress(string item) => V9 ? D.V9_ADDRESS_SETTINGS + Defs.V9DefSettings.GetAddressOf(item) : D.ADDRESS_SETTINGS + Defs.DefSettings.GetAddressOf(item);

        /// <summary>
        /// Copies length bytes of device memory; past the end, Skip and Take return fewer bytes.
        /// </summary>
        public byte[] Bytes(int address, int length) => Device.Memory.Skip(address).Take(length).ToArray();

        /// <summary>
        /// The execute-function byte in device memory, which each device function the controller
        /// starts overwrites.
        /// </summary>
        public byte Function => Device.Memory[D.ADDRESS_FUNCTION + Defs.DefExecuteFunction.GetAddressOf("Function")];

        /// <summary>Two users with the same access on reader 1 in interval 1, and an automatic function on reader 2 in it.</summary>
        public static ControllerSetDataOptions Options()
        {
            // Monday and Friday from 08:00 to 16:30; both interval keys below point to this one
            // object.
            var interval = new PelmeRiaTimeInterval { Id = 1, From = DateTime.Today.AddHours(8), To = DateTime.Today.AddHours(16.5), Monday = true, Friday = true };
            var options = new ControllerSetDataOptions();
            // Keys are interval-id tuples (time interval, function, alternative, interval
            // function, outputs override): interval 1 with function 1 for the users, and with
            // function 5 for the automatic function.
            options.Intervals[Tuple.Create(1, 1, 0, 0, 0)] = interval;
            options.Intervals[Tuple.Create(1, 5, 0, 0, 0)] = interval;
            // The master user's card 66051 is added before the lost-card user's 300, while the
            // device stores them in card order.
            options.Users.Add(User("66051", "ANA", u => { u.PIN = "1234"; u.Master = true; u.LinkCode = 7; u.ValidTill = new DateTime(2030, 5, 17); }));
            options.Users.Add(User("300", "BOB", u => u.LostCard = true));
            // Read back by GetStructures as a group-0 structure on reader 2.
            options.AutomaticFunctions.Add(new PelmeRiaAutomaticFunction { Reader = 2, Function = 5, Intervals = { Tuple.Create(1, 5, 0, 0, 0) } });
            return options;
        }

        public static PelmeRiaUser User(string card, string name, Action<PelmeRiaUser> set = null, int intervals = 1)
        {
            var user = new PelmeRiaUser { CardID = card, Name = name };
            // Adds one entry per interval id 1..intervals, all on reader 1 with function 1; set
            // runs afterwards, so it can change these defaults.
            for (int i = 1; i <= intervals; i++) user.Intervals.Add(new PelmeRiaUserTimeInterval { Reader = 1, TimeInterval = i, Function = 1 });
            set?.Invoke(user);
            return user;
        }
    }

    /// <summary>
    /// Each test builds its own rigs, so device memory and controller state never carry over from
    /// one test to the next.
    /// </summary>
    public class V7ControllerTests
    {
        [Fact]
        public void AddTakesPayloadSizeDoorReaderMapAndCardLength()
        {
            var rig = new V7Rig();
            // A second controller on the same device, configured directly with payload size, door
            // map and card length.
            var controller = new FentevoV7Controller(2);
            controller.SetCommunicationStream(rig.Device);
            // Reader3Door1 makes reader 3 the reader of door 1, queried in both directions below;
            // CardLng 24 takes the place of the device's 11.
            controller.Add(new FentevoData { ["Address"] = "5", ["Model"] = "REG7", ["MaximumPayloadSize"] = "64", ["Reader3Door1"] = "true", ["CardLng"] = "24" });
            controller.Connect();
            Assert.Equal(64, controller.MaximumPayloadSize);
            Assert.Equal(3, controller.GetDoorReader(1));
            Assert.Equal(1, controller.GetReaderDoor(3));
            Assert.Equal(24, controller.UserLength);
            Assert.Equal("REG7", controller.GetSettings()["Model"]);
            controller.Disconnect();

            // Adding settings again replaces the earlier ones: 500 is capped at MAX_PAYLOAD_SIZE
            // and, with no CardLng given, UserLength is back at 11.
            controller.Add(new FentevoData { ["Address"] = "5", ["Model"] = "REG7", ["MaximumPayloadSize"] = "500" });
            Assert.Equal(FentevoV7Controller.MAX_PAYLOAD_SIZE, controller.MaximumPayloadSize);
            Assert.Equal(11, controller.UserLength);
        }

        [Fact]
        public void GetSettingsReadsIdentityStatusSystemAndFingerSettings()
        {
            var rig = new V7Rig();
            // AllInput is preset in the device's application area to check that GetSettings also
            // reads status values.
            rig.Device.Memory[D.ADDRESS_APPLICATION + rig.Defs.DefStatus.GetAddressOf("AllInput")] = 3;
            FentevoData settings = rig.Controller.GetSettings();
            Assert.Equal("REG7", settings["Model"]);
            Assert.Equal(V7Rig.DeviceTime.ToString("o"), settings["Time"]);
            Assert.Equal("80903", settings["Version"]);
            Assert.Equal("16", settings["MemoryCapacity"]);
            Assert.Equal("3", settings["AllInput"]);
            Assert.Equal("11", settings["CardLng"]);
            // Matches the 2 the rig configured in its settings.
            Assert.Equal("2", settings["FingerSecurity"]);
        }

        [Fact]
        public void UpdateSettingsWritesV7DefaultsUnderGivenValuesAndTheV9PathForV7To9Models()
        {
            var rig = new V7Rig();
            // Only Events and EnableUnicode are given; the other V7 settings are written with
            // defaults, so Baud reads 17 without being passed.
            rig.Controller.UpdateSettings(new FentevoData { ["Events"] = "64", ["EnableUnicode"] = "true" });
            Assert.Equal(17, rig.Device.Memory[rig.SettingsAddress("Baud")]);
            Assert.Equal(64, rig.Device.Memory[rig.SettingsAddress("Events")]);
            Assert.Equal(254, rig.Device.Memory[rig.SettingsAddress("EnableUnicode")]);
            // MaxCard is checked as two bytes in device memory order.
            Assert.Equal(new byte[] { 0x08, 0x80 }, rig.Bytes(rig.SettingsAddress("MaxCard"), 2));
            Assert.Equal(0x5D, rig.Device.Memory[rig.SettingsAddress("FlagsCTRBuzzer")] & 0xDF); // buzzer, double read, sensor, LCD, licence; bit 5 unused

            // On 2TRM the V9 settings table is written: Events as given, CardLng keeping the
            // preloaded 11, and EnableUnicode, not given, reading 255.
            var v9 = new V7Rig("2TRM");
            v9.Controller.UpdateSettings(new FentevoData { ["Events"] = "64", ["Baud"] = "3" });
            Assert.Equal(64, v9.Device.Memory[v9.SettingsAddress("Events")]);
            Assert.Equal(11, v9.Device.Memory[v9.SettingsAddress("CardLng")]);
            Assert.Equal(255, v9.Device.Memory[v9.SettingsAddress("EnableUnicode")]);
        }

        [Fact]
        public void SetDataWritesUsersStructuresIntervalsAndNames()
        {
            // A 2TRM model with CardLng 24, so each user record is 24 bytes and names go to the V9
            // names table.
            var rig = new V7Rig("2TRM", minor: 3, build: 11, cardLng: 24);
            ControllerSetDataOptions options = V7Rig.Options();
            // A second interval, Sunday 00:00 to 01:00, used only by the automatic function.
            options.Intervals[Tuple.Create(2, 5, 0, 0, 0)] = new PelmeRiaTimeInterval { Id = 2, From = DateTime.Today, To = DateTime.Today.AddHours(1), Sunday = true };
            options.AutomaticFunctions[0].Intervals.Add(Tuple.Create(2, 5, 0, 0, 0));
            rig.Controller.SetData(options, new TaskProgress());

            // Users are written in card order, so the lost-card user (300) is at offset 0 and the
            // master user (66051) at offset 24, although they were added the other way round.
            byte[] bob = rig.Bytes(D.ADDRESS_USERS, 24), ana = rig.Bytes(D.ADDRESS_USERS + 24, 24);
            Assert.Equal(new byte[] { 0, 1, 0x2C, 1, 0x04, 0 }, bob[..6]);
            Assert.Equal(new byte[] { 1, 2, 3, 1, 0x0A, 7, 0xB1, 0x3C, 0, 0x04, 0xD2 }, ana[..11]);
            // The master record is written beyond its first eleven bytes and not left zero.
            Assert.NotEqual(new byte[13], ana[11..24]);
            // The byte right after the second user record is 0xFF.
            Assert.Equal(0xFF, rig.Device.Memory[D.ADDRESS_USERS + 48]);
            Assert.Equal(Encoding.Unicode.GetBytes("BOB"), rig.Bytes(D.V9_ADDRESS_NAMES, 6));
            // Names are UTF-16 in 32-byte slots, in the same order as the user records.
            Assert.Equal(Encoding.Unicode.GetBytes("ANA"), rig.Bytes(D.V9_ADDRESS_NAMES + 32, 6));

            Assert.Equal(new byte[] { 1, 0, 1, 1, 0, 1, 1, 0, 0, 0, 2, 2, 0, 5, 1, 2, 0xFF }, rig.Bytes(D.ADDRESS_STRUCTURES, 17));
            // SetData also sets TimeRecLng in the settings table to 8.
            Assert.Equal(8, rig.Device.Memory[rig.SettingsAddress("TimeRecLng")]);
            Assert.Equal(new byte[] { 1, 0xE0, 3, 0xDE, 0, 0x11 }, rig.Bytes(D.ADDRESS_TIMES, 6));
        }

        [Fact]
        public void GetUsersAndGetStructuresReadBackWhatSetDataWrote()
        {
            // Both model paths must read back the same users and structures.
            foreach (string model in new[] { "REG7", "2TRM" })
            {
                var rig = new V7Rig(model, cardLng: 24);
                // Called with no progress argument, unlike the previous test.
                rig.Controller.SetData(V7Rig.Options());

                List<FentevoData> users = rig.Controller.GetUsers();
                // Users come back in stored card order, not the order they were added in.
                Assert.Equal(new[] { "300", "66051" }, users.Select(u => u["Card"]));
                Assert.Equal("True", users[0]["Lost"]);
                Assert.Equal("BOB", users[0]["Name"].Trim());
                // Both users have the same single entry, so they share group 1.
                Assert.Equal(("1", "True", "7", "ANA"), (users[1]["Group"], users[1]["Master"], users[1]["LinkCode"], users[1]["Name"].Trim()));
                Assert.Equal(new DateTime(2030, 5, 17).ToString(), users[1]["ValidTill"]);

                List<FentevoData> structures = rig.Controller.GetStructures();
                // Intervals come back as a list with a trailing ", "; the automatic function reads
                // back as a group-0 structure on reader 2 with function 5.
                Assert.Equal(("1", "1", "1", "1", "1, "), (structures[0]["GroupL"], structures[0]["ReaderL"], structures[0]["ReaderH"], structures[0]["Function"], structures[0]["Intervals"]));
                Assert.Equal(("0", "2", "5", "1, "), (structures[1]["GroupL"], structures[1]["ReaderL"], structures[1]["Function"], structures[1]["Intervals"]));
            }
        }

        [Fact]
        public void TablesAndTimeAreWritten()
        {
            var rig = new V7Rig();
            // In the current year and with no fraction of a second, so it can be compared as "o"
            // text through GetSettings.
            var now = new DateTime(DateTime.Now.Year, 6, 7, 8, 9, 10);
            rig.Controller.SetTime(now, false);
            Assert.Equal(now.ToString("o"), rig.Controller.GetSettings()["Time"]);

            // From 01:00 to midnight, which counts as the end of the day, on Sunday and holidays
            // with interval function 3.
            rig.Controller.SetTimeIntervals(new List<PelmeRiaTimeInterval> { new PelmeRiaTimeInterval { From = DateTime.Today.AddHours(1), To = DateTime.Today, Sunday = true, Holiday = true, IntervalFunction = 3 } });
            Assert.Equal(new byte[] { 0, 60, 5, 0xA0, 3, 0xC0, 0, 0 }, rig.Bytes(D.ADDRESS_TIMES, 8));

            rig.Controller.SetHolidays(new List<PelmeRiaHoliday> { new PelmeRiaHoliday { Date = new DateTime(2024, 12, 25) } });
            Assert.Equal(new byte[] { 0x31, 0x99, 0 }, rig.Bytes(D.ADDRESS_HOLIDAYS, 3));

            rig.Controller.SetEventMacros(new List<PelmeRiaEventMacro> { new PelmeRiaEventMacro { EventId = 3, RecordLevel = 2, MacroId = 9 }, new PelmeRiaEventMacro { EventId = 64, MacroId = 1 } });
            Assert.Equal(new byte[] { 0, 0, 2, 9, 0 }, rig.Bytes(D.ADDRESS_EVENT_MACROS + 4, 5));
            Assert.Equal(0, rig.Device.Memory[D.ADDRESS_EVENT_MACROS + 127]);

            rig.Controller.SetMacros(new List<PelmeRiaMacro> { new PelmeRiaMacro { EventId = 4, EventReader = 2, Output0 = 1000, Output1 = 65534, Time0Duration = 500, Time1Duration = D.MacroClearTime, Reader4 = 1 } });
            // The whole macro record is read using DefMacro's size, so Reader4 can be checked at
            // its last byte.
            byte[] macro = rig.Bytes(D.ADDRESS_MACROS, rig.Defs.DefMacro.GetRecordSize());
            Assert.Equal(new byte[] { 4, 2, 0, 20, 0xFF, 0xFE }, macro[..6]);
            Assert.Equal(new byte[] { 0, 10 }, macro[26..28]);
            Assert.Equal(new byte[] { 0xFF, 0xFF }, macro[29..31]);
            Assert.Equal(1, macro[^1]);

            // KeyType_n is written to byte n − 1 of the table, −1 as its low byte 0xFF; key types
            // not given are 0.
            rig.Controller.SetKeyTypes(new FentevoData { ["KeyType_2"] = "-1", ["KeyType_3"] = "5" });
            Assert.Equal(new byte[] { 0, 0xFF, 5, 0 }, rig.Bytes(D.ADDRESS_KEY_TYPES, 4));

            rig.Controller.SetPresentCounter(300);
            // Checked on the device's own counter, not in its memory.
            Assert.Equal(300, rig.Device.PresentCounter);

            // ClearTable sets the macro table back to 0xFF, including the record just written.
            rig.Controller.ClearTable(D.TABLE_MACROS);
            Assert.All(rig.Bytes(D.ADDRESS_MACROS, macro.Length), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void DeviceFunctionsRunByFunctionOrFactoryAddress()
        {
            var rig = new V7Rig("2TRM");
            rig.Controller.GetSettings();
            rig.Controller.Reset();
            var functions = new List<byte>();
            // Each action runs in turn and the function byte is read right after it, since every
            // call overwrites the same byte.
            foreach (Action run in new Action[] { rig.Controller.Identify, rig.Controller.StartAddressing, rig.Controller.StopAddressing, () => rig.Controller.Commit(false) })
            {
                run();
                functions.Add(rig.Function);
            }
            Assert.Equal(new byte[] { 52, 54, 55, 50 }, functions);

            // Factory defaults set the address back to 1 on the device and in the controller, so
            // later calls still reach the device.
            rig.Controller.SetFactoryDefaults();
            Assert.Equal((58, 1, 1), (rig.Function, rig.Device.Address, rig.Controller.Address));
            rig.Controller.Format();
            Assert.Equal((59, 1), (rig.Function, rig.Device.Address));

            // On the V7 model, Format writes zeros at ADDRESS_FACTORY_DEFAULTS, and the address
            // still becomes 1 on both sides.
            var v7 = new V7Rig();
            v7.Controller.Format();
            Assert.Equal(new byte[] { 0, 0 }, v7.Bytes(D.ADDRESS_FACTORY_DEFAULTS, 2));
            Assert.Equal((1, 1), (v7.Device.Address, v7.Controller.Address));

            // KEY7 takes the key-manager path; its status request runs function 44.
            var keyManager = new V7Rig("KEY7");
            keyManager.Controller.GetKeyManagerStatus();
            Assert.Equal(44, keyManager.Function);
        }

        [Fact]
        public void ChangeControllerAddressOnBothModelPaths()
        {
            foreach (string model in new[] { "2TRM", "REG7" })
            {
                var rig = new V7Rig(model);
                // Both sides move to address 9; the function code differs by path, 53 on REG7 and
                // 50 on 2TRM.
                rig.Controller.ChangeControllerAddress(9);
                Assert.Equal((9, 9), (rig.Device.Address, rig.Controller.Address));
                Assert.Equal(model == "REG7" ? 53 : 50, rig.Function);
            }
        }

        [Fact]
        public void GetNewEventsDecodesRemapsDropsDuplicatesAndPutsSoftwareEventsFirst()
        {
            var rig = new V7Rig("2TRM");
            rig.Controller.GetSettings();
            // Identify leaves an event on the software side, returned ahead of the device's
            // events; its id 52 matches Identify's function code.
            rig.Controller.Identify();
            var time = new DateTime(DateTime.Now.Year, 2, 3, 4, 5, 6);
            rig.Device.QueueEvent(time, 2, 1234, 3);
            // The second identical event is dropped as a duplicate.
            rig.Device.QueueEvent(time, 2, 1234, 3);
            // Same reader and user with different events and keys: both are kept, and their keys
            // pass through.
            rig.Device.QueueEvent(time, 1, 77, 0, key: 5);
            rig.Device.QueueEvent(time, 1, 77, 5, key: 6);
            rig.Device.QueueEvent(time, 4, 1207, 46);

            List<FentevoEvent> events = rig.Controller.GetNewEvents();
            // Device event codes are remapped to library ids, so the returned ids differ from the
            // queued ones.
            Assert.Equal(new[] { 52, 3, 16, 13, 7 }, events.Select(e => e.EventId));
            Assert.Equal((time, 2, "1234", 0), (events[1].Time, events[1].Reader, events[1].UserToken, events[1].Key));
            Assert.Equal((5, 6), (events[2].Key, events[3].Key));
            // The last event also comes back with another reader number, 12, and user token "0".
            Assert.Equal((12, "0"), (events[4].Reader, events[4].UserToken));

            rig.Device.QueueEvent(time, 3, 55, 4);
            Assert.Single(rig.Controller.GetNewEvents());
            // Duplicate memory lasts across calls: the same event queued again after being read is
            // dropped until ResetEventFlags clears it.
            rig.Device.QueueEvent(time, 3, 55, 4);
            Assert.Empty(rig.Controller.GetNewEvents());
            rig.Controller.ResetEventFlags();
            rig.Device.QueueEvent(time, 3, 55, 4);
            Assert.Single(rig.Controller.GetNewEvents());
        }

        [Fact]
        public void FindCardSetCardValidDateAndMemoryCardWrite()
        {
            var rig = new V7Rig();
            rig.Controller.SetData(V7Rig.Options());
            // FindCard returns the record's byte offset in the users table, 0 and 11 with the
            // default CardLng of 11, or −1 for an unknown card.
            Assert.Equal((0, 11, -1), (rig.Controller.FindCard("300"), rig.Controller.FindCard("66051"), rig.Controller.FindCard("999")));

            rig.Controller.SetCardValidDate("300", new DateTime(2031, 2, 3));
            // The new date changes byte 4 and bytes 6–7 of the card-300 record at offset 0.
            Assert.Equal(new byte[] { 0x0C, 0x43, 0x3E }, new[] { rig.Device.Memory[D.ADDRESS_USERS + 4] }.Concat(rig.Bytes(D.ADDRESS_USERS + 6, 2)));
            // An unknown card has no record to update, so the call throws.
            Assert.Throws<FentevoExceptionBadData>(() => rig.Controller.SetCardValidDate("999", new DateTime(2031, 2, 3)));

            // The offset is relative to the users table: record offset 11 plus 5 lands at
            // ADDRESS_USERS + 16.
            rig.Controller.MemoryCardWrite(11 + 5, new byte[] { 42 }, false, false);
            Assert.Equal(42, rig.Device.Memory[D.ADDRESS_USERS + 16]);
        }

        [Fact]
        public void WriteTextsInEachEncodingAndDisplayTextSplit()
        {
            // The second text is a single Č, which shows that each text ends with its own NUL.
            var texts = new List<string> { "Dobrodošli", "Č" };
            var v9 = new V7Rig("2TRM");
            // 2TRM writes UTF-16 without EnableUnicode being set.
            v9.Controller.WriteTexts(texts);
            byte[] unicode = Encoding.Unicode.GetBytes("Dobrodošli\0Č\0");
            Assert.Equal(unicode, v9.Bytes(D.ADDRESS_TEXTS, unicode.Length));

            // A V7 model writes UTF-16 only when EnableUnicode is configured true.
            var v7 = new V7Rig(unicode: "true");
            v7.Controller.WriteTexts(texts);
            Assert.Equal(unicode, v7.Bytes(D.ADDRESS_TEXTS, unicode.Length));

            // Otherwise the YU ASCII encoding is used, with š becoming '{' and Č '^', as in
            // EncodingTests.
            var yu = new V7Rig();
            yu.Controller.WriteTexts(texts);
            Assert.Equal(Encoding.ASCII.GetBytes("Dobrodo{li\0^\0"), yu.Bytes(D.ADDRESS_TEXTS, 13));

            var display = new V7Rig("2TRM", unicode: "true");
            display.Controller.GetSettings();
            string text = new string('x', 70);
            display.Controller.DisplayText(new FentevoDisplayText { Text = text, Duration = 5, BuzzerPulse = 1, BuzzerRepeat = 2, BuzzerPause = 3 });
            // The length checked is an 8-byte header plus 70 UTF-16 characters (140 bytes) and a
            // 2-byte NUL, so 8 + 142.
            Assert.Equal(new byte[] { 5, 0, 0, 0, 1, 1, 2, 3 }.Concat(Encoding.Unicode.GetBytes(text + "\0")), display.Bytes(D.ADDRESS_DISPLAY, 8 + 142));
        }

        [Fact]
        public void FirmwareUploadWritesImageReportsProgressAndTakesVersion()
        {
            var rig = new V7Rig();
            // Byte values cycle 0..255, so a chunk written at the wrong place would show up in the
            // comparison.
            byte[] image = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            // Two image bytes are set so the version read back after the upload can be checked
            // against the image.
            image[4110] = 7;
            image[4111] = 12;
            var progress = new TaskProgress();
            var reported = new List<int>();
            // Each Changed call appends the new percent, so the list ends with the final steps.
            progress.Changed += p => reported.Add(p.Percent);
            rig.Controller.FirmwareUpload(image, progress);
            Assert.Equal(image, rig.Bytes(D.ADDRESS_FIRMWARE, image.Length));
            Assert.True(progress.IsCompleted);
            Assert.Equal(new[] { 98, 99, 100 }, reported.TakeLast(3));
            // The reported version differs from the device's initial "80903".
            Assert.Equal("90712", rig.Controller.ToDiscovery().Version);

            // Without a progress to report to, a failed upload throws: the image's end lies past the device's memory.
            Assert.Throws<FentevoExceptionCommunication>(() => new V7Rig().Controller.FirmwareUpload(new byte[FentevoV7Device.MEMORY_SIZE - D.ADDRESS_FIRMWARE + 1]));
        }

        [Fact]
        public void ScreenKeypadIsWrittenForScreenModelsAndResolutionMismatchRefused()
        {
            var rig = new V7Rig("2TRM");
            rig.Controller.GetSettings();
            // QVGA matches the screen model; one button is given with colour, position, border and
            // key code set.
            var keypad = new PelmeRiaScrKeypad { Resolution = ScreenResoluton.QVGA, HighlightColor = 0x00FF00, Buttons = new List<PelmeRiaScrKeypadButton> { new PelmeRiaScrKeypadButton { FGColor = 0x112233, PosX = 300, Border = true, KeyCode = 4, ButtonType = 4 } } };
            rig.Controller.SetScrKeypad(keypad);
            FentevoByteTable layout = rig.Defs.V9DefScreenKeyboard;
            byte[] button = rig.Bytes(D.V9_ADDRESS_SCREEN_KEYPAD, layout.GetRecordSize());
            // The foreground colour is stored high byte first, followed by a zero byte.
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0 }, button[..4]);
            Assert.Equal(300, BitConverter.ToUInt16(button, layout.GetAddressOf("SKbdPosX")));
            Assert.Equal(2, button[layout.GetAddressOf("SKbdFlagsBorder")]);
            Assert.Equal(24, button[layout.GetAddressOf("SKbdTextNum")]);
            // The last byte of the single button record is 0xFF.
            Assert.Equal(0xFF, button[^1]);
            // The highlight colour is written to the settings as six hex characters, not as
            // binary.
            Assert.Equal("00FF00", Encoding.ASCII.GetString(rig.Bytes(rig.SettingsAddress("ColorsHighlight"), 6)));

            // LOGO_SCREEN does not match the device, so SetScrKeypad refuses with
            // FentevoException.
            keypad.Resolution = ScreenResoluton.LOGO_SCREEN;
            Assert.Throws<FentevoException>(() => rig.Controller.SetScrKeypad(keypad));

            // Resetting sets KeypadChanged to 0xFF in the fixed V9 area and runs function 53.
            rig.Controller.ResetScrKeypad();
            Assert.Equal((0xFF, 53), (rig.Device.Memory[D.ADDRESS_APPLICATION + rig.Defs.V9DefFixed.GetAddressOf("KeypadChanged")], rig.Function));
        }

        [Fact]
        public void ClearMastersMemoryByV9TableAndWaitForControllerGivesUp()
        {
            var rig = new V7Rig("2TRM");
            // Memory is zeroed first, so the 0xFF bytes can only come from ClearMasters.
            Array.Clear(rig.Device.Memory, D.V9_ADDRESS_MASTER, 64);
            rig.Controller.ClearMasters();
            Assert.All(rig.Bytes(D.V9_ADDRESS_MASTER, 64), b => Assert.Equal(0xFF, b));

            // MemoryWrite and MemoryRead take a V9 SDK table id and an offset within it, mapped
            // here to V7 addresses: KeyTypes offset 2 is ADDRESS_KEY_TYPES + 2.
            rig.Controller.MemoryWrite(SDKV9Table.KeyTypes, 2, new byte[] { 1, 2 });
            Assert.Equal(new byte[] { 1, 2 }, rig.Bytes(D.ADDRESS_KEY_TYPES + 2, 2));
            Assert.Equal(new byte[] { 11 }, rig.Controller.MemoryRead(SDKV9Table.tParameters, rig.Defs.V9DefSettings.GetAddressOf("CardLng"), 1));
            // Reading a table the controller does not map, Sensors, throws BadData.
            Assert.Throws<FentevoExceptionBadData>(() => rig.Controller.MemoryRead(SDKV9Table.Sensors, 0, 1));

            // Configured for address 7 while the device answers at 5, so WaitForController gives
            // up with a communication exception.
            var away = new V7Rig(configuredAddress: 7);
            Assert.Throws<FentevoExceptionCommunication>(() => away.Controller.WaitForController(200));
        }
    }
}
