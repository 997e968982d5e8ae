/*
 * Drives one access-control controller over a byte-record protocol. Each operation fills a
 * named-field record from the table definitions in _Definitions, wraps it for the controller at
 * Address with the shared _Command object, and exchanges it over _CommunicationStream, which
 * SetCommunicationStream must supply first. Bulk memory goes through MemoryRead and MemoryWrite,
 * which split a buffer into packets and hand each to MemoryPacketRead or MemoryPacketWrite with a
 * retry loop; the table and settings methods are built on these. SetData compiles users, time
 * intervals and access structures into byte tables, clears the matching controller tables and
 * writes them in a fixed order. GetNewEvents polls status and events, alternating a flag between
 * polls and dropping a repeat of the previous event. Many methods branch on whether the controller
 * type is in FentevoDevices.V7to9Controllers, and several first call GetConnectedControllerType so
 * that model, version and descriptor are known.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Diagnostics;

using Fentevo.FentevoLib.ExtentionMethods;
using Fentevo.FentevoLib.Logger;
using Fentevo.FentevoLib.Locale;
using Fentevo.FentevoLib.Utils;
using Fentevo.Models;
using Fentevo.SDK.V9;

using PelmeRia.Definitions;

namespace PelmeRia.Controllers.V7 {
	/// <summary>
	/// Controller implementation for this protocol family. Every request is addressed with the
	/// current Address, so changing Address through SetAddress redirects all later traffic. The
	/// stream, command object and table definitions are instance state shared by every method.
	/// </summary>
	public class FentevoV7Controller : FentevoControllerBase, IFentevoController, IDisposable {

		/// <summary>
		/// One static logger serves all instances; the Log helpers below add the device id to each
		/// message so output from several controllers can be told apart.
		/// </summary>
		private static IMessageLog Logger = MessageLogFactory.GetMessageLogger(typeof(FentevoV7Controller), "");
		/// <summary>
		/// Supplied by SetCommunicationStream. Connect, Disconnect, ping and every request use it,
		/// so it must be set before any of them.
		/// </summary>
		private IFentevoCommunicationStream _CommunicationStream;
		/// <summary>
		/// Upper bound for MaximumPayloadSize (Add clamps to it) and the split point used by
		/// DisplayText when a display record is too long for one write.
		/// </summary>
		public const int MAX_PAYLOAD_SIZE = 128;

		/// <summary>
		/// Single command object reused for every request: each caller runs Build, then
		/// SendAndReceive, then reads the reply with GetReplyData before building the next request.
		/// </summary>
		private FentevoV7Command _Command = new FentevoV7Command();
		/// <summary>
		/// Field layouts for every record this class sends or decodes. Several keep a record
		/// position moved by FirstRecord, NextRecord or NewRecord, so each builder repositions the
		/// definition before filling a buffer.
		/// </summary>
		private FentevoV7Definitions _Definitions = new FentevoV7Definitions();

		#region // status on reset: 1100-XXX0
		/// <summary>
		/// Flag byte sent with every status and events poll. GetNewEvents changes it after each
		/// batch of events and puts it back to 0x60 when a poll returns none; ResetEventFlags also
		/// restores 0x60.
		/// </summary>
		private byte StatusFlag = 0x60;
		private byte StatusAllInput = 0x00;
		/// <summary>
		/// Refreshed from the status header of each poll reply that has at least 7 bytes.
		/// </summary>
		private byte StatusAllOutput = 0x00;
		private byte StatusAllReader = 0x00;
		private byte StatusAllBreakIn = 0x00;
		#endregion

		/// <summary>
		/// Values written into the PLC field of an access structure; SetData chooses one from the
		/// controller type and whether both readers of the structure are 4 or below.
		/// </summary>
		private static byte STRUCT_TYPE_NORMAL = 0;
		private static byte STRUCT_TYPE_KEY_MANAGER = 1;
		private static byte STRUCT_TYPE_IO_MODULE = 2;

		/// <summary>
		/// Index is the door number minus one and the value is the reader number. It starts as the
		/// identity map for 16 doors, and Add overrides entries from the Reader/Door settings.
		/// </summary>
		private byte[] DoorToReader = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

		/// <summary>
		/// Size of one event record in a poll reply; events follow the 7-byte status header.
		/// </summary>
		private const int EVENT_LENGTH = 8;
		/// <summary>
		/// The pair of values UpdateSettingsV7 writes to EnableUnicode: the first when the caller's
		/// setting is exactly "true", the second otherwise.
		/// </summary>
		private const string UNICODE_ENABLED = "254";
		private const string UNICODE_DISABLED = "255";

		// Constructors
		public FentevoV7Controller(int id) : base(id) {
			// Gives the command object the base class DeviceStatus, then starts communication-loss
			// tracking with no loss event generated, a timestamp of -1 and zero failed operations.
			_Command.DeviceStatus = DeviceStatus;
			this.CommunicationLostEventGenerated = false;
			this.FirstCommunicationLostEventTimestamp = -1L;
			this.SequentialFailedOperations = 0;
		}
		/// <summary>
		/// Same setup as the single-argument constructor; the status-change handler is only passed
		/// on to the base class.
		/// </summary>
		public FentevoV7Controller(int id, EventHandler<Manager.FentevoDeviceStatus> statusChanged) : base(id, statusChanged) {
			_Command.DeviceStatus = DeviceStatus;
			this.CommunicationLostEventGenerated = false;
			this.FirstCommunicationLostEventTimestamp = -1L;
			this.SequentialFailedOperations = 0;
		}

		#region // Logging
		/// <summary>
		/// Short form with no function name, the controller's own DeviceId and debug level 10.
		/// </summary>
		private void Log(Message msgLevel, string msg) {
			this.Log(msgLevel, msg, "", this.DeviceId, 10);
		}
		/// <summary>
		/// A blank device string falls back to DeviceId, and the message is prefixed with "Device:
		/// " and that id before it reaches the shared logger.
		/// </summary>
		private void Log(Message msgLevel, string msg, string function, string device, int dbgLevel = 10, Exception e = null) {
			if (string.IsNullOrWhiteSpace(device)) device = this.DeviceId;
			Logger.LogMessage(msgLevel, "Device: " + device + " " + msg, "", function, e, dbgLevel);
		}
		#endregion

		/// <summary>
		/// Door numbers are 1-based; door 0 or any door above 16 indexes outside the array and
		/// throws IndexOutOfRangeException.
		/// </summary>
		public byte GetDoorReader(int door) {
			return DoorToReader[door - 1];
		}
		/// <summary>
		/// Scans doors 1..16 and returns the first whose reader matches, or 0 when no door uses
		/// that reader. Example: if doors 3 and 5 both map to reader 2, the result for reader 2 is
		/// 3.
		/// </summary>
		public byte GetReaderDoor(int reader) {
			for (int i = 0; i < DoorToReader.Length; i++) if (reader == DoorToReader[i]) return Convert.ToByte(i + 1);
			return 0;
		}
		/// <summary>
		/// Door is 1-based, as in GetDoorReader, and is not range-checked here.
		/// </summary>
		private void SetDoorReader(int door, byte reader) {
			DoorToReader[door - 1] = reader;
		}
		/// <summary>
		/// Applies the stored configuration before the controller is used: base settings, a bounded
		/// payload size, an address check, the reader-to-door map and the user record length.
		/// </summary>
		public void Add(FentevoData settings) {
			Log(Message.DEBUG, "Add IN " + this.Id.ToString(), "Add", this.DeviceId);

			this.Add_base(settings);
			// The payload size is forced to MAX_PAYLOAD_SIZE when the value is missing, not a
			// number, zero, negative or above 128. A failed TryParse leaves the field at 0.
			if (!(int.TryParse(settings.Get("MaximumPayloadSize", true), out MaximumPayloadSize) && MaximumPayloadSize > 0) || MaximumPayloadSize > MAX_PAYLOAD_SIZE) {
				// Because a failed parse leaves 0, the error is logged only for a number actually
				// given but out of range, such as -5 or 200; a missing or unparsable value falls
				// back silently.
				if (this.MaximumPayloadSize != 0) Log(Message.ERROR, "MaximumPayloadSize invalid value", "Add", this.DeviceId, 3);
				MaximumPayloadSize = MAX_PAYLOAD_SIZE;
			}

			this.CheckControllerAddress(configuredControllerDescriptor, this.Address);

			// For each reader 1..16, the first door j with "Reader{i}Door{j}" equal to "true" gets
			// that reader, and the break skips its other doors. A later reader naming the same
			// door overwrites it. Example: only Reader2Door1 true gives door 1 reader 2, while
			// door 2 keeps its default reader 2.
			for (int i = 1; i <= 16; i++) {
				for (int j = 1; j <= 16; j++) {
					if (settings.Get("Reader" + i.ToString() + "Door" + j.ToString(), true) == "true") {
						SetDoorReader(j, Convert.ToByte(i));
						break;
					}
				}
			}

			var cardLng = settings.Get("CardLng", true);
			// User record length in bytes; 11 is used when CardLng is missing or not a byte value.
			// SetData and GetUsers later replace it with the value read from the controller.
			if (!byte.TryParse(cardLng, out this.UserLength)) {
				this.UserLength = 11;
			}
			Log(Message.DEBUG, "Add OUT", "Add", this.DeviceId);
		}

		/// <summary>
		/// Only clears the stream; opening it is not done here. Disconnect closes the same stream.
		/// </summary>
		public void Connect() {
			_CommunicationStream.Clear();
		}
		public void Disconnect() {
			_CommunicationStream.Close();
		}
		/// <summary>
		/// This controller talks only through an IFentevoCommunicationStream; the line-based setup
		/// is rejected.
		/// </summary>
		public void SetCommunicationLine(SDKCommunication line) {
			throw new NotSupportedException();
		}
		public void SetCommunicationStream(IFentevoCommunicationStream stream) {
			this._CommunicationStream = stream;
		}

		/// <summary>
		/// Changes only the local address used in later requests; nothing is written to the device.
		/// ChangeControllerAddress writes the new address to the controller before calling this.
		/// </summary>
		private protected override void SetAddress(byte a) {
			Address = a;
		}

		/// <summary>
		/// Sends a fixed two-byte record once, with no retry loop, and does not read the reply
		/// data.
		/// </summary>
		public void Reset() {
			byte[] record = { 1, 0x55 };
			_Command.Build(this.Address, record);
			_Command.SendAndReceive(_CommunicationStream);
		}

		/// <summary>
		/// Only types in V7to9Controllers get the identify function; for other types the call does
		/// nothing.
		/// </summary>
		public void Identify() {
			if (FentevoDevices.V7to9Controllers.Contains(connectedControllerType)) ExecuteFunction(FentevoV7Definitions.FentevoTerminalFunctions.FUNCTION_IDENTIFY);
		}

		/// <summary>
		/// Reads application, system and finger settings, merges them into one set and caches it in
		/// Settings, which SetMaxIntervals and ChangeControllerAddress later update in place.
		/// </summary>
		public override FentevoData GetSettings() {
			Log(Message.DEBUG, "In GetSettings", "GetSettings", this.DeviceId);
			FentevoData settings = this.GetApplicationSettings();
			settings.Merge(this.GetSystemSettings());
			settings.Merge(this.GetFingerSettings());
			this.Settings = settings;
			Log(Message.DEBUG, "Out GetSettings", "GetSettings", this.DeviceId);
			return settings;
		}

		public FentevoData GetApplicationSettings() {
			return GetApplicationSettings(PacketRetryCount);
		}
		/// <summary>
		/// Retry is the number of extra attempts per packet; GetConnectedControllerType passes 0 so
		/// the type probe makes a single attempt.
		/// </summary>
		public FentevoData GetApplicationSettings(int retry) {
			FentevoData data = new FentevoData();
			// Reads the whole application block, passing its record size as both length and chunk
			// size.
			byte[] record = MemoryRead(FentevoV7Definitions.ADDRESS_APPLICATION, _Definitions.DefApplication.GetRecordSize(), retry, _Definitions.DefApplication.GetRecordSize());
			Dictionary<string, FentevoByteTableItem> tableItems;
			// Status items are decoded from the same buffer as the application items, so both sets
			// come from one read.
			tableItems = _Definitions.DefStatus.GetTableItems();
			foreach (KeyValuePair<string, FentevoByteTableItem> tableItem in tableItems) {
				var value = _Definitions.DefStatus.GetValueAsString(record, tableItem.Key);
				data.Set(tableItem.Key, value);
			}
			tableItems = _Definitions.DefApplication.GetTableItems();
			foreach (KeyValuePair<string, FentevoByteTableItem> tableItem in tableItems) {
				var value = string.Empty;
				// The four special keys also store connected-controller state as a side effect;
				// every other key is decoded as a plain string.
				switch (tableItem.Key) {
					case "Model":
						this.connectedControllerModel = _Definitions.DefApplication.GetValueAsString(record, tableItem.Key);
						value = this.connectedControllerModel;
						break;
					case "Time":
						// Device time is a 4-byte packed field decoded by UnpackTime and stored as
						// a round-trip "o" string.
						byte[] packedTime = (byte[])_Definitions.DefApplication.GetValue(record, "Time", 4);
						this.connectedControllerDeviceTime = UnpackTime(packedTime);
						value = this.connectedControllerDeviceTime.ToString("o");
						break;
					case "Version":
						// Version is assembled from three single-byte fields; SetData later
						// compares connectedControllerVersion with 90311 to decide whether to
						// write names.
						byte major, minor, build;
						major = (byte)_Definitions.DefApplication.GetValue(record, "VersionMajor");
						minor = (byte)_Definitions.DefApplication.GetValue(record, "VersionMinor");
						build = (byte)_Definitions.DefApplication.GetValue(record, "BuildVersion");
						this.SetConnectedControllerVersion(major, minor, build, CommunicationProtocol.simple);
						this.SetConnectedControllerCommitOptions();
						value = this.connectedControllerVersion.ToString();
						break;
					case "MemoryCapacity":
						this.connectedControllerMemoryCapacity = (byte)_Definitions.DefApplication.GetValue(record, "MemoryCapacity");
						value = this.connectedControllerMemoryCapacity.ToString();
						break;
					default:
						value = _Definitions.DefApplication.GetValueAsString(record, tableItem.Key);
						break;
				}

				data.Set(tableItem.Key, value);
			}

			// Runs after the loop so the model and version set above are already in place;
			// SetFactoryDefaults, Format and FirmwareUpload read controllerKind from this
			// descriptor.
			this.SetConnectedControllerDescriptor();

			return data;
		}

		/// <summary>
		/// Resets the controller to factory state. The type and descriptor are loaded first because
		/// both the factory address and the branch below depend on them.
		/// </summary>
		public void SetFactoryDefaults() {
			this.GetConnectedControllerType();
			var factoryAddress = FentevoDevices.GetDefaultAddress(this.connectedControllerDescriptor.controllerKind);
			this.CheckAddress(factoryAddress);
			if (FentevoDevices.V7to9Controllers.Contains(connectedControllerType)) {
				this.ExecuteFunction(FentevoV7Definitions.FentevoTerminalFunctions.FUNCTION_SET_FACTORY_DEFAULTS);
			} else {
				// For types outside V7to9Controllers, zero bytes are written to the
				// factory-defaults address with 5 retries: two bytes for the listed models, one
				// byte for any other, then a 2-second pause and a Reset.
				switch (GetSettingValue("Model").ToUpper()) {
					case "POP1":
					case "FOC1":
					case "REG7":
					case "POP7":
					case "MOB1":
					case "CMP0":
					case "REX7":
					case "BSX0":
						this.MemoryPacketWrite(FentevoV7Definitions.ADDRESS_FACTORY_DEFAULTS, new byte[2], 5);
						break;
					default:
						this.MemoryPacketWrite(FentevoV7Definitions.ADDRESS_FACTORY_DEFAULTS, new byte[1], 5);
						break;
				}
				Thread.Sleep(2000);
				this.Reset();
			}
			// In both branches the controller is afterwards addressed at its factory address,
			// pinged for up to 30 seconds, and asked for key-manager status when it is a key
			// manager or master controller.
			this.connectedDeviceType = 0;
			this.SetAddress(factoryAddress);
			this.WaitForController(30000);
			this.GetKeyManagerStatus();
		}

		/// <summary>
		/// Follows the same steps as SetFactoryDefaults; the only difference is that V7to9 types
		/// receive the format function instead of the factory-defaults function.
		/// </summary>
		public void Format() {
			this.GetConnectedControllerType();
			var factoryAddress = FentevoDevices.GetDefaultAddress(this.connectedControllerDescriptor.controllerKind);
			this.CheckAddress(factoryAddress);
			if (FentevoDevices.V7to9Controllers.Contains(connectedControllerType)) {
				this.ExecuteFunction(FentevoV7Definitions.FentevoTerminalFunctions.FUNCTION_FORMAT);
			} else {
				switch (GetSettingValue("Model").ToUpper()) {
					case "POP1":
					case "FOC1":
					case "REG7":
					case "POP7":
					case "MOB1":
					case "CMP0":
					case "REX7":
					case "BSX0":
						this.MemoryPacketWrite(FentevoV7Definitions.ADDRESS_FACTORY_DEFAULTS, new byte[2], 5);
						break;
					default:
						this.MemoryPacketWrite(FentevoV7Definitions.ADDRESS_FACTORY_DEFAULTS, new byte[1], 5);
						break;
				}
				Thread.Sleep(2000);
				this.Reset();
			}
			this.connectedDeviceType = 0;
			this.SetAddress(factoryAddress);
			this.WaitForController(30000);
			this.GetKeyManagerStatus();
		}

		/// <summary>
		/// Start and stop addressing exist only for V7to9 types; for others both calls do nothing.
		/// </summary>
		public void StartAddressing() {
			if (FentevoDevices.V7to9Controllers.Contains(connectedControllerType)) {
				this.ExecuteFunction(FentevoV7Definitions.FentevoTerminalFunctions.FUNCTION_START_DXB_ADDRESSING);
			}
		}
		public void StopAddressing() {
			if (FentevoDevices.V7to9Controllers.Contains(connectedControllerType)) {
				this.ExecuteFunction(FentevoV7Definitions.FentevoTerminalFunctions.FUNCTION_STOP_DXB_ADDRESSING);
			}
		}
		/// <summary>
		/// Reads the application block once, with no retries, while the type is still unknown;
		/// after a successful read later calls send nothing.
		/// </summary>
		private void GetConnectedControllerType() {
			if (this.connectedControllerType == ControllerType.UNKNOWN) {
				this.GetApplicationSettings(0);
			}
		}
		/// <summary>
		/// Convert.ToByte throws OverflowException for values outside 0..255, before any traffic.
		/// The address is checked against the descriptor before anything is written.
		/// </summary>
		public void ChangeControllerAddress(int newAddress) {
			var addr = Convert.ToByte(newAddress);
			GetConnectedControllerType();
			CheckControllerAddress(connectedControllerDescriptor, addr);
			CheckAddress(addr);

			// V7to9 types keep the address in a different settings location and are committed
			// without reset; older types are committed with reset.
			if (FentevoDevices.V7to9Controllers.Contains(connectedControllerType)) {
				var record = MemoryRead(FentevoV7Definitions.V9_ADDRESS_SETTINGS_ADDRESS, 1);
				record[0] = addr;
				MemoryWrite(FentevoV7Definitions.V9_ADDRESS_SETTINGS_ADDRESS, record);
				// The local address is switched before waiting and committing, because the ping
				// and the commit function are sent to Address and the controller now answers
				// there.
				this.SetAddress(addr);
				this.WaitForController(30000);
				this.Commit(false);
				this.WaitForController(30000);
			} else {
				var record = MemoryRead(FentevoV7Definitions.ADDRESS_SETTINGS_ADDRESS, 1);
				record[0] = addr;
				MemoryWrite(FentevoV7Definitions.ADDRESS_SETTINGS_ADDRESS, record);
				this.SetAddress(addr);
				// Commit(true) already waits up to 30 seconds for the controller after the reset.
				this.Commit(true);
			}
			// Updates the cached settings only when GetSettings has filled them.
			this.Settings?.Set("Address", addr.ToString());
		}

		/// <summary>
		/// Picks the V9 or V7 path from controllerType after making sure the connected type is
		/// known.
		/// </summary>
		public void UpdateSettings(FentevoData data) {
			Log(Message.INFO, "IN for " + Name, "UpdateSettings", this.DeviceId, 3);
			GetConnectedControllerType();
			if (FentevoDevices.V7to9Controllers.Contains(this.controllerType)) {
				this.UpdateSettingsV9(data);
			} else {
				this.UpdateSettingsV7(data);
			}
		}

		/// <summary>
		/// Converts the caller's values with PrepareV9Settings and writes them as system settings
		/// in one call.
		/// </summary>
		private void UpdateSettingsV9(FentevoData data) {
			FentevoData settings = PrepareV9Settings(data);
			this.UpdateSystemSettings(settings);
			Log(Message.INFO, "UpdateSettings V9 completed!", "UpdateSettingsV9", this.DeviceId);
		}

		/// <summary>
		/// Builds a full settings set in three layers: fixed defaults, then every caller value,
		/// then values forced after the caller's. Example: a caller "Baud" of "9" replaces the
		/// default "17", but a caller "PathGlobalAPB" of "1" is overwritten with "0".
		/// </summary>
		private void UpdateSettingsV7(FentevoData data) {
			FentevoData settings = new FentevoData();
			settings.Set("Memory", "2");
			settings.Set("OutHEnabled", "0");          // At least software version 8.X: bits 0-3
			settings.Set("OutLEnabled", "15");          // At least software version 8.X: bits 0-3
			settings.Set("FlagsCTRBuzzer", "255");         // At least software version 8.X: bit 0
			settings.Set("FlagsFire", "0");                  // At least software version 8.X: bit 1
			settings.Set("FlagsDoubleRead", "255");        // At least software version 8.X: bit 2   123.3
			settings.Set("FlagsCurrentSensorOff", "255");  // At least software version 8.X: bit 3   123.3
			settings.Set("FlagsNoLCDDisplay", "255");      // At least software version 8.X: bit 4	  123.3
			settings.Set("FlagsPCOpensDoor", "0");		 // At least software version 9.7: bit 7
			settings.Set("BCC7CryptByte", "0");              // At least software version 8.8: 0 - 255
			settings.Set("Baud", "17");                      // BCC v8.9.3: readers 7 and 9,18: 17
			settings.Set("MobiLife", "0");                   // MOB  v8.9.3: 0
			settings.Set("Events", "128");                   // BCC  v8.9.3: 128
			settings.Set("MaxCard", "2176");                 // Yes for all
			settings.Set("Licence", UNICODE_DISABLED);                // At least software version 8.5: bit 6
			settings.Set("AlarmInp", "0");                   // According software versions: disabled(bit 1 NO or NC bit 0)
			settings.Set("InpHEnabled", "255");            // At least software version 8.7: bits 0-7
			settings.Set("InpLEnabled", "255");            // At least software version 8.7: bits 0-7
			settings.Set("SummerDLS", "3");                  // At least software version 8.9: bits 0-7
			settings.Set("AutumnDLS", "10");                 // At least software version 8.9: bits 0-7
			settings.Set("ComDelay", "2");
			settings.Set("DxbBaud", "255");
			settings.Set("FirstLife", "21930");              // Yes for all
			settings.Set("EvnRecLevel", "0");                // According software versions: V8.7 or newer

			settings.Set("RdrStopFor", "255");             // According software versions: all disabled

			settings.Set("CntVal", "0");
			settings.Set("LEqMacro", "0");                   // Controllers with version older than 7.2.0: 16, else: 0
			settings.Set("StartMacro", "0");                 // IO modules: 63, else: 0
			settings.Set("GtMacro", "0");                    // According software versions: 0
			settings.Set("ControllerLang", "0");             // Everything else but REX and REG older than 8.9.x: 0
			settings.Set("Reader1Invert", "255");          // CHN  v8.9.3: disabled
			settings.Set("Reader1KeyFunctions", "0");        // Yes for all
			settings.Set("Reader1CounterMode", "0");         // Yes for all
			settings.Set("Reader1Output", "0");              // Yes for all
			settings.Set("Reader2Invert", "255");          // CHN  v8.9.3: disabled
			settings.Set("Reader2KeyFunctions", "0");        // Yes for all
			settings.Set("Reader2CounterMode", "0");         // Yes for all
			settings.Set("Reader2Output", "0");              // Yes for all
			settings.Set("Reader3Invert", "255");          // CHN  v8.9.3: disabled
			settings.Set("Reader3KeyFunctions", "0");        // Yes for all
			settings.Set("Reader3CounterMode", "0");         // Yes for all
			settings.Set("Reader3Output", "0");              // Yes for all
			settings.Set("Reader4Invert", "255");          // CHN  v8.9.3: disabled
			settings.Set("Reader4KeyFunctions", "0");        // Yes for all
			settings.Set("Reader4CounterMode", "0");         // Yes for all
			settings.Set("Reader4Output", "0");              // Yes for all
			settings.Set("Reader5Invert", "255");          // CHN  v8.9.3: disabled
			settings.Set("Reader5KeyFunctions", "0");        // Yes for all
			settings.Set("Reader5CounterMode", "0");         // Yes for all
			settings.Set("Reader5Output", "0");              // Yes for all
			settings.Set("Reader6Invert", "255");          // CHN  v8.9.3: disabled
			settings.Set("Reader6KeyFunctions", "0");        // Yes for all
			settings.Set("Reader6CounterMode", "0");         // Yes for all
			settings.Set("Reader6Output", "0");              // Yes for all
			settings.Set("Reader7Invert", "255");          // CHN  v8.9.3: disabled
			settings.Set("Reader7KeyFunctions", "0");        // Yes for all
			settings.Set("Reader7CounterMode", "0");         // Yes for all
			settings.Set("Reader7Output", "0");              // Yes for all
			settings.Set("Reader8Invert", "255");          // CHN  v8.9.3: disabled
			settings.Set("Reader8KeyFunctions", "0");        // Yes for all
			settings.Set("Reader8CounterMode", "0");         // Yes for all
			settings.Set("Reader8Output", "0");              // Yes for all
			settings.Set("Reader9Invert", "255");          // CHN  v8.9.3: disabled
			settings.Set("Reader9KeyFunctions", "0");        // Yes for all
			settings.Set("Reader9CounterMode", "0");         // Yes for all
			settings.Set("Reader9Output", "0");              // Yes for all
			settings.Set("Reader10Invert", "255");         // CHN  v8.9.3: disabled
			settings.Set("Reader10KeyFunctions", "0");       // Yes for all
			settings.Set("Reader10CounterMode", "0");        // Yes for all
			settings.Set("Reader10Output", "0");             // Yes for all

			settings.Set("Reader1UnblockSource", "0");       // newest V8.9.3: disabled
			settings.Set("Reader2UnblockSource", "0");       // newest V8.9.3: disabled
			settings.Set("Reader3UnblockSource", "0");       // newest V8.9.3: disabled
			settings.Set("Reader4UnblockSource", "0");       // newest V8.9.3: disabled
			settings.Set("Reader5UnblockSource", "0");       // newest V8.9.3: disabled
			settings.Set("Reader6UnblockSource", "0");       // newest V8.9.3: disabled
			settings.Set("Reader7UnblockSource", "0");       // newest V8.9.3: disabled
			settings.Set("Reader8UnblockSource", "0");       // newest V8.9.3: disabled
			settings.Set("Reader9UnblockSource", "0");       // newest V8.9.3: disabled
			settings.Set("Reader10UnblockSource", "0");      // newest V8.9.3: disabled

			// Caller values replace defaults with the same key and may add keys that have no
			// default.
			foreach (var item in data) settings.Set(item.Key, item.Value);
			settings.Set("PathGlobalAPB", "0");  //Not in use
			// Only the exact string "true" selects UNICODE_ENABLED; "True", missing or any other
			// value gives UNICODE_DISABLED.
			settings.Set("EnableUnicode", data.Get("EnableUnicode", true) == "true" ? UNICODE_ENABLED : UNICODE_DISABLED);

			// These three reader 9 values are set last, so caller data cannot change them.
			settings.Set("Reader9CardType", "7");
			settings.Set("Reader9Tag", "0");
			settings.Set("Reader9Parameter", "1");

			this.UpdateSystemSettings(settings);
			Log(Message.DEBUG, "UpdateSettings completed!", "UpdateSettings", this.DeviceId);
		}

		/// <summary>
		/// The string is parsed with Convert.ToInt32, so non-numeric text throws FormatException.
		/// </summary>
		public string ConvertToFentevoTime(string v) {
			var time = Convert.ToInt32(v);
			time = ConvertToFentevoTime(time);
			return time.ToString();
		}
		/// <summary>
		/// Integer division: V7to9 types divide by 100, others by 50. Example: 3000 gives 30 or 60;
		/// 149 gives 1 or 2.
		/// </summary>
		public int ConvertToFentevoTime(int time) {
			return FentevoDevices.V7to9Controllers.Contains(this.controllerType) ? time / 100 : time / 50;
		}

		/// <summary>
		/// Uploads a complete user configuration. It checks limits and the controller type, packs
		/// users and names, compiles access structures and interval records, then clears and
		/// rewrites controller tables in order while reporting progress from 0 to 100.
		/// </summary>
		public void SetData(ControllerSetDataOptions options, TaskProgress progress = null) {
			Log(Message.INFO, "IN for " + Name, "SetData", this.DeviceId, 3);

			// At most 32768 users are accepted; a larger list fails before any device traffic.
			if (options.Users.Count > 32768) throw new FentevoExceptionBadData("Too many users (" + options.Users.Count.ToString() + " > " + 32768.ToString() + ")");
			// Fresh settings also refresh the connected type used in the comparison below, so a
			// controller swapped since configuration is rejected before anything is cleared.
			FentevoData settings = GetSettings();
			if (!(this.configuredControllerDescriptor.controllerType == this.connectedControllerType)) {
				Log(Message.ERROR, "SetData failed, configured controller type not matching model: Connected model: " + this.connectedControllerModel + " Type :" + connectedControllerType.ToString() + " Configured Type: " + this.controllerType.ToString() + " configured address = " + this.Address.ToString(), "SetData", this.DeviceId);
				throw new Exception("SetData failed, configured controller type (" + this.controllerType.ToString() + ") does not match connected controller type (" + connectedControllerType.ToString() + ").");
			}
			// Card length is taken from the controller, not from Add, and sets the user record
			// size for this upload.
			this.UserLength = Convert.ToByte(settings.Get("CardLng"));
			// Scratch record of 255 bytes; only the first UserLength bytes of it are copied into
			// the users table.
			byte[] user = new byte[255];
			_Definitions.DefUser.SetRecordSize(UserLength);
			Log(Message.DEBUG, "Got card length: " + UserLength.ToString(), "SetData", this.DeviceId);
			byte[] cardno = new byte[3];

			#region prepare structures

			StructureOptimizer so = new StructureOptimizer();
			List<Structure> structures;

			int usersCount = 1;
			int usersLength = 0;
			// Anti-pass-back is treated as on when either path setting is not "0"; a missing
			// setting also counts as on unless it reads "0".
			bool apbOn = GetSettingValue("PathAfterReader", true) != "0" || GetSettingValue("PathAfterDoorSwitch", true) != "0";
			// On a reset upload with PathResetClear set, current directions are not read, so each
			// user keeps the AntiPassBackStatus it already has.
			if (apbOn && options.Reset && GetSettingValue("PathResetClear", true) != "0") apbOn = false;
			if (apbOn) {
				Log(Message.DEBUG, "Anti pass back support is on.");
				// Reads each card's current direction from the controller so the upload keeps it;
				// a failed read is logged and the user keeps its existing value.
				foreach (PelmeRiaUser user2 in options.Users) {
					try {
						user2.AntiPassBackStatus = GetAntiPassBackDirection(user2.CardID);
						Log(Message.DEBUG, "Got direction for " + user2.CardID + ": " + user2.AntiPassBackStatus.ToString());
					} catch (Exception) {
						Log(Message.ERROR, "Could not read card " + user2.CardID + " anti pass back status.");
					}
				}
			}
			// One user record per user and one V9 name record per user; the names cursor starts at
			// the first record.
			var users = new byte[_Definitions.DefUser.GetRecordSize() * options.Users.Count];
			var names = new byte[_Definitions.V9DefNames.GetRecordSize() * options.Users.Count];
			_Definitions.V9DefNames.FirstRecord();
			var nameBytes = new byte[_Definitions.DefUser.GetItem("Name").GetLength()];
			var nameDataV9 = new byte[_Definitions.V9DefNames.GetItem("NameData").GetLength()];
			var createdGroupIds = new HashSet<byte>();
			// The users phase takes progress from 0 to 10 percent. Example: after 50 of 200 users,
			// 10 * 50 / 200 = 2 percent.
			int percentageForUsers = 10;
			int usersLengthIncrement = 0;
			int currentUsersCount = 0;
			
			progress?.Report(usersLengthIncrement, "Preparing users");
			// Users are written in ascending order of the low 24 bits of the card number, the part
			// stored in the 3-byte Card field. A non-numeric CardID throws FormatException.
			foreach (PelmeRiaUser user2 in options.Users.OrderBy(u=> Convert.ToUInt64(u.CardID)& 0x00FFFFFF)) {
				user = new byte[255];
				// Each user starts a new interval set in the optimizer; the group id read after
				// adding the intervals is the group that set was assigned.
				so.NewUser();
				foreach (PelmeRiaUserTimeInterval interval in user2.Intervals.Where(i => !i.DoNotSend)) {
					// A non-zero macro number is turned into a function number by adding 64, for
					// example macro 3 becomes function 67. This changes the caller's interval
					// objects.
					if (interval.Macro > 0) interval.Function = interval.Macro + 64;
					if (interval.AlternativeMacro > 0) interval.AlternativeFunction = interval.AlternativeMacro + 64;
					if (interval.IntervalMacro > 0) interval.IntervalFunction = interval.IntervalMacro + 64;
					so.Add(interval.Reader, interval.TimeInterval, interval.Function, interval.AlternativeFunction, interval.IntervalFunction, interval.OutputsOverride);
				}
				// The group id is truncated to a byte; createdGroupIds records every group a user
				// was placed in for the automatic-function check below.
				byte groupId = (byte)so.GetUserGroupId();
				createdGroupIds.Add(groupId);
				UInt64 cardNumber = Convert.ToUInt64(user2.CardID);
				// Card number is stored as 3 big-endian bytes. Example: 1234567 = 0x12D687 gives
				// 0x12, 0xD6, 0x87; higher bits are dropped.
				cardno[0] = (byte)((cardNumber >> 16) & 0xFF);
				cardno[1] = (byte)((cardNumber >> 8) & 0xFF);
				cardno[2] = (byte)((cardNumber >> 0) & 0xFF);
				_Definitions.DefUser.SetValue(ref user, "Card", cardno);
				_Definitions.DefUser.SetValue(ref user, "Group", groupId);
				_Definitions.DefUser.SetValue(ref user, "Status", 0);
				_Definitions.DefUser.SetValue(ref user, "LinkCode", (byte)user2.LinkCode);
				// Boolean flags are stored as 255 for true and 0 for false.
				_Definitions.DefUser.SetValue(ref user, "KeypadCard", user2.Keypad ? 255 : 0);
				_Definitions.DefUser.SetValue(ref user, "Master", user2.Master ? 255 : 0);
				_Definitions.DefUser.SetValue(ref user, "Lost", user2.LostCard ? 255 : 0);
				_Definitions.DefUser.SetValue(ref user, "Counter", 0);
				_Definitions.DefUser.SetValue(ref user, "InOut", user2.AntiPassBackStatus);
				_Definitions.DefUser.SetValue(ref user, "ValidTillByte0", 0);
				_Definitions.DefUser.SetValue(ref user, "ValidTillByte1", 0);
				if (user2.KeyManagerKeyTag) {
					_Definitions.DefUser.SetValue(ref user, "RollCounter", 16); // For Key Manager "RollCounter" must be:  LastInsertedKey > 0 for new users or some random value for existing users
				}
				// Year 1 is the DateTime default and means no expiry. The date is packed as (year
				// % 100) << 9 + month << 5 + day, low byte first. Example: 2025-03-15 gives 12911
				// = 0x326F, so Byte0 = 0x6F and Byte1 = 0x32.
				if (user2.ValidTill.Year > 1) {
					ushort d = (ushort)(((user2.ValidTill.Year % 100) << 9) + (user2.ValidTill.Month << 5) + user2.ValidTill.Day);
					_Definitions.DefUser.SetValue(ref user, "ValidTillByte0", (byte)((d) & 0xFF));
					_Definitions.DefUser.SetValue(ref user, "ValidTillByte1", (byte)((d >> 8) & 0xFF));
					_Definitions.DefUser.SetValue(ref user, "DateValidation", 255);
				}
				// PIN is parsed as a decimal integer and stored in 3 bytes, high byte in PINByte2.
				// Example: 1234 = 0x0004D2 gives 0x00, 0x04, 0xD2.
				if (user2.PIN != null && user2.PIN != "") {
					int pin = Convert.ToInt32(user2.PIN);
					_Definitions.DefUser.SetValue(ref user, "PINByte2", (byte)((pin >> 16) & 0xFF));
					_Definitions.DefUser.SetValue(ref user, "PINByte1", (byte)((pin >> 8) & 0xFF));
					_Definitions.DefUser.SetValue(ref user, "PINByte0", (byte)((pin >> 0) & 0xFF));
				}
				// Extra per-user options are written only for keys that exist in the user record
				// definition; other keys are ignored.
				foreach (KeyValuePair<string, string> option in user2.Options)
					if (_Definitions.DefUser.ContainsKey(option.Key)) _Definitions.DefUser.SetValue(ref user, option.Key, option.Value);

				// Clears the name field of the current name record before the packed name is
				// written into it.
				for (var n = 0; n < nameDataV9.Length;n++) nameDataV9[n] = 0 ;
				
				_Definitions.V9DefNames.SetValue(ref names, "NameData", nameDataV9);				
				nameDataV9 = PackUserNameUnicode(user2.Name);
				_Definitions.V9DefNames.SetValue(ref names, "NameData", nameDataV9);
				_Definitions.V9DefNames.NextRecord();
				
				// The packed name goes into the user record only when the record is longer than 10
				// bytes plus the name field; it is always padded or cut to 13 bytes.
				if (UserLength > (10 + (nameBytes.Length))) {
					for (int n = 0; n < nameBytes.Length; n++) nameBytes[n] = 0;
					nameBytes = PackUserName(user2.Name);
					Array.Resize(ref nameBytes, 13);
					_Definitions.DefUser.SetValue(ref user, "Name", nameBytes);
				}

				Log(Message.DEBUG, "Set user: " + user2.ToString() + ", Group: " + groupId.ToString(), "SetData", this.DeviceId);
				// Copies only UserLength bytes of the scratch record at the running offset, so
				// users sit back to back in the table.
				for (int i = 0; i < UserLength; i++) users[usersLength + i] = user[i];
				usersLength += this.UserLength;
				usersCount++;
				currentUsersCount++;
				progress?.Report(usersLengthIncrement + (percentageForUsers * currentUsersCount / options.Users.Count), null);
			}

			// (!) IMPORTANT: Single use of NewUser() to prepare structures for all time intervals and automatic functions!
			so.NewUser();
			// Automatic-function intervals are collected as one more set after all users, and its
			// group id is compared with the users' groups below.
			progress?.Report(12, "Preparing intervals");
			foreach (PelmeRiaAutomaticFunction function in options.AutomaticFunctions) {
				foreach (Tuple<int, int, int, int, int> interval in function.Intervals)
					so.Add(function.Reader, interval.Item1, interval.Item2, interval.Item3, interval.Item4, interval.Item5);
			}

			// afGroupAdd is true only when some user was given the same group id as the
			// automatic-function set.
			byte afGroupId = (byte)so.GetUserGroupId();
			bool afGroupAdd = createdGroupIds.Contains(afGroupId);

			structures = so.GetAllStructures();
			Log(Message.DEBUG, "Got " + structures.Count.ToString() + " structures!");

			Log(Message.DEBUG, "Got " + so.Groups.Count.ToString() + " groups!");
			List<PelmeRiaTimeInterval> allIntervals = new List<PelmeRiaTimeInterval>();
			progress?.Report(17, "Preparing structures");
			// Resolves each structure's interval keys against options.Intervals; keys with no
			// entry are left out of the structure, and each found interval is cloned into
			// allIntervals.
			foreach (Structure structure in structures) {
				List<Tuple<int, int, int, int, int>> intervalIds = new List<Tuple<int, int, int, int, int>>();
				foreach (Tuple<int, int, int, int, int> intervalId in structure.IntervalIds) {
					PelmeRiaTimeInterval inter;
					if (options.Intervals.TryGetValue(intervalId, out inter)) {
						var newInter = inter.Clone();
						// When an interval's own function equals both of the structure's functions
						// and no automatic function uses it, the clone and the key get function 0,
						// so identical intervals can merge in the Distinct below.
						if (inter.IntervalFunction == structure.Function && inter.IntervalFunction == structure.AlternativeFunction && !options.AutomaticFunctions.Any(f => f.Intervals.Contains(intervalId))) {
							newInter.IntervalFunction = 0;
							intervalIds.Add(new Tuple<int, int, int, int, int>(intervalId.Item1, intervalId.Item2, intervalId.Item3, 0, intervalId.Item5));
						} else {
							intervalIds.Add(intervalId);
						}
						allIntervals.Add(newInter);
					}
				}
				structure.IntervalIds = intervalIds.Distinct().ToList();
			}

			// Drops intervals marked DoNotSend and keeps the first interval per (Id,
			// OutputsOverride) pair, sorted by Id then OutputsOverride; this order fixes the
			// interval numbers below.
			allIntervals = allIntervals.Where(i => !i.DoNotSend)
												.OrderBy(i => i.Id)
												.ThenBy(i => i.OutputsOverride)
												.GroupBy(i => new Tuple<int, int>(i.Id, i.OutputsOverride))
												.Select(g => g.First()).ToList();

			// The interval table fits in the memory between ADDRESS_TIMES and ADDRESS_STRUCTURES,
			// and never more than 1024 records.
			int maxIntervals = Math.Min((FentevoV7Definitions.ADDRESS_STRUCTURES - FentevoV7Definitions.ADDRESS_TIMES) / _Definitions.DefInterval.GetRecordSize(), 1024);
			if (allIntervals.Count > maxIntervals) throw new FentevoExceptionBadData("Too many time intervals (" + allIntervals.Count.ToString() + " > " + maxIntervals.ToString() + ")");
			Dictionary<Tuple<int, int>, int> intervalNumbers = new Dictionary<Tuple<int, int>, int>();
			// Interval numbers are 1-based in list order; structures refer to intervals by these
			// numbers, and SetTimeIntervals writes the records in the same order.
			int currentInterval = 1;
			foreach (PelmeRiaTimeInterval interval in allIntervals) {
				intervalNumbers.Add(new Tuple<int, int>(interval.Id, interval.OutputsOverride), currentInterval);
				currentInterval++;
			}

			// When no user shares the automatic-function group, structures of that group are
			// dropped, because the automatic functions are written separately below with group 0.
			structures = structures.FindAll(s => afGroupAdd || s.Group != afGroupId);

			// Width of the interval list, shared by every structure: the largest count over user
			// structures and over automatic functions' distinct (Item1, Item5) pairs, or 0 when
			// there are none.
			int intervalsCountInStruct = structures.Select(s => s.IntervalIds.Count).Concat(options.AutomaticFunctions.Select(f => f.Intervals.Select(i => new Tuple<int, int>(i.Item1, i.Item5)).Distinct().Count())).DefaultIfEmpty().Max();
			// Each structure stores interval numbers in bytes, and the count itself is written as
			// a single byte by SetMaxIntervals, so 255 is the limit.
			if (intervalsCountInStruct > 255) throw new FentevoExceptionBadData("Too many time intervals in a single structure (" + intervalsCountInStruct.ToString() + " > " + 255 + ")");
			// Every structure has the same size: the fixed fields up to Intervals, plus one byte
			// per interval slot.
			int structureSize = _Definitions.DefStructure.GetAddressOf("Intervals") + intervalsCountInStruct;
			int structsCount = structures.Count + options.AutomaticFunctions.Count;
			// Structures plus automatic functions must fit between ADDRESS_STRUCTURES and
			// ADDRESS_EVENT_MACROS, and there are never more than 1024.
			int maxStructures = Math.Min((FentevoV7Definitions.ADDRESS_EVENT_MACROS - FentevoV7Definitions.ADDRESS_STRUCTURES) / structureSize, 1024);
			if (structsCount > maxStructures) throw new FentevoExceptionBadData("Too many structures (" + structsCount.ToString() + " > " + maxStructures.ToString() + ")");
			var structureBytes = new byte[structureSize * structsCount];
			var intervalBytes = new byte[intervalsCountInStruct];
			usersCount = 1;

			_Definitions.DefStructure.SetRecordSize(structureSize);
			_Definitions.DefStructure.FirstRecord();
			// Structures are written sorted by group, readers and functions; the structure cursor
			// continues into the automatic-function records written after them.
			foreach (Structure structure in structures.OrderBy(s => s.Group).ThenBy(s => s.ReaderFrom).ThenBy(s => s.ReaderTo).ThenBy(s => s.Function).ThenBy(s => s.AlternativeFunction)) {
				byte plcMode = STRUCT_TYPE_NORMAL;
				// Only key managers and IO modules with both readers at 4 or below get a special
				// PLC value. For key managers, PLCMode "2" selects the IO-module value and any
				// other value selects key manager.
				switch (this.controllerType) {
					case ControllerType.KEY_MANAGER_DBX_V9:
						if (structure.ReaderFrom <= 4 && structure.ReaderTo <= 4) {
							plcMode = settings.Get("PLCMode", true) switch {
								"2" => STRUCT_TYPE_IO_MODULE,
								"1" => STRUCT_TYPE_KEY_MANAGER,
								_ => STRUCT_TYPE_KEY_MANAGER,
							};
						}
						break;
					case ControllerType.IO_MODULE:
						if (structure.ReaderFrom <= 4 && structure.ReaderTo <= 4) plcMode = STRUCT_TYPE_IO_MODULE;
						break;
				}
			
				// Group ids fit one byte here, so the high byte is always 0.
				_Definitions.DefStructure.SetValue(ref structureBytes, "GroupL", structure.Group);
				_Definitions.DefStructure.SetValue(ref structureBytes, "GroupH", 0);
				_Definitions.DefStructure.SetValue(ref structureBytes, "ReaderL", structure.ReaderFrom);
				_Definitions.DefStructure.SetValue(ref structureBytes, "ReaderH", structure.ReaderTo);
				_Definitions.DefStructure.SetValue(ref structureBytes, "PLC", plcMode);
				_Definitions.DefStructure.SetValue(ref structureBytes, "Function", structure.Function);
				// Unused interval slots stay 0; slots are filled from the front.
				for (int i = 0; i < intervalsCountInStruct; i++) intervalBytes[i] = 0;
				int intervalIndex = 0;
				// Keys are reduced to (Item1, Item5), the pair matched against (Id,
				// OutputsOverride) when intervals were numbered; each distinct pair fills the next
				// slot with its interval number.
				foreach (Tuple<int, int> intervalId in structure.IntervalIds.Select(i => new Tuple<int, int>(i.Item1, i.Item5)).Distinct()) {
					intervalBytes[intervalIndex] = (byte)intervalNumbers[intervalId];
					intervalIndex++;
				}
				_Definitions.DefStructure.SetValue(ref structureBytes, "Intervals", intervalBytes);
				_Definitions.DefStructure.NextRecord();
				Log(Message.DEBUG, "Structure: " + structure.ToString());
			}
			if (options.AutomaticFunctions != null) {
				// Automatic functions with a reader come first, in reader then function order;
				// those with reader 0 go last.
				foreach (PelmeRiaAutomaticFunction auto in options.AutomaticFunctions.OrderBy(f => f.Reader == 0).ThenBy(f => f.Reader).ThenBy(f => f.Function)) {
					int readerFrom = auto.Reader;
					int readerTo = auto.Reader;
					// Reader 0 is written as reader 1 for both the low and high reader fields.
					if (auto.Reader == 0) {
						readerFrom = 1;
						readerTo = 1;
					}
					_Definitions.DefStructure.SetValue(ref structureBytes, "GroupL", 0);
					_Definitions.DefStructure.SetValue(ref structureBytes, "GroupH", 0);
					_Definitions.DefStructure.SetValue(ref structureBytes, "ReaderL", readerFrom);
					_Definitions.DefStructure.SetValue(ref structureBytes, "ReaderH", readerTo);
					_Definitions.DefStructure.SetValue(ref structureBytes, "PLC", 0);
					_Definitions.DefStructure.SetValue(ref structureBytes, "Function", (byte)auto.Function);
					for (int i = 0; i < intervalsCountInStruct; i++) intervalBytes[i] = 0;
					List<Tuple<int, int>> intervalIds = auto.Intervals.Select(i => new Tuple<int, int>(i.Item1, i.Item5)).Distinct().ToList();
					for (int i = 0; i < intervalIds.Count; i++) intervalBytes[i] = (byte)intervalNumbers[intervalIds[i]];
					_Definitions.DefStructure.SetValue(ref structureBytes, "Intervals", intervalBytes);
					_Definitions.DefStructure.NextRecord();
				}
			}
			#endregion

			// From here on the controller is changed: set the clock, clear tables, set the
			// interval width, then write structures, users, names and intervals, pinging for up to
			// 30 seconds before most steps.
			progress?.Report(19, "Setting time");
			this.WaitForController(30000, false);
			this.SetTime(DateTime.Now, false);

			progress?.Report(20, "Clear tabels");
			this.WaitForController(30000, false);
			this.ClearTable(FentevoV7Definitions.TABLE_USERS);
			Log(Message.DEBUG, "Table Users cleared", "SetData", this.DeviceId);
			this.WaitForController(30000, false);
			// The interval width is set before structures are written, so the controller reads
			// records of the size computed above.
			this.SetMaxIntervals(intervalsCountInStruct);
			Log(Message.DEBUG, "Max intervals set to " + intervalsCountInStruct.ToString(), "SetData", this.DeviceId);
			this.WaitForController(30000, false);
			this.ClearTable(FentevoV7Definitions.TABLE_STRUCTURES);
			Log(Message.DEBUG, "Table Structures cleared", "SetData", this.DeviceId);
			this.WaitForController(30000, false);
			// The holidays table is cleared here and is not rewritten by this method.
			this.ClearTable(FentevoV7Definitions.TABLE_HOLIDAYS);
			Log(Message.DEBUG, "Table Holidays cleared", "SetData", this.DeviceId);
			this.WaitForController(30000, false);
			Log(Message.DEBUG, "Tables cleared.", "SetData", this.DeviceId);

			progress?.Report(25, "Write structures");
			// Written in chunks of one structure record.
			this.MemoryWrite(FentevoV7Definitions.ADDRESS_STRUCTURES, structureBytes, structureSize);
			Log(Message.DEBUG, "Structures written.", "SetData", this.DeviceId);

			progress?.Report(30, "Write users table");
			this.WaitForController(30000, false);
			// The users write reports into a child progress covering 65 percent of the bar.
			this.MemoryWrite(FentevoV7Definitions.ADDRESS_USERS, users, (int)this.UserLength, progress?.AttachChildProgress(65));
			Log(Message.DEBUG, "Users written.", "SetData", this.DeviceId);

			// Names are written only when the connected version is at least 90311; otherwise the
			// packed names buffer is not sent.
			if (connectedControllerVersion >= 90311) {
				this.WaitForController(30000, false);
				this.MemoryWrite(FentevoV7Definitions.V9_ADDRESS_NAMES, names, _Definitions.V9DefNames.GetRecordSize());
				Log(Message.DEBUG, "Names written.", "SetData", this.DeviceId);
			}

			progress?.Report(95, "Write intervals");
			this.WaitForController(30000, false);
			// SetTimeIntervals clears the times table itself before writing.
			this.SetTimeIntervals(allIntervals);
			Log(Message.DEBUG, "Intervals written.", "SetData", this.DeviceId);
			progress?.Complete();
		}

		/// <summary>
		/// Only V7to9 types have a masters table; for others the call returns without traffic.
		/// </summary>
		public void ClearMasters() {
			if (!FentevoDevices.V7to9Controllers.Contains(this.controllerType)) return;

			byte[] d = PrepareMaster();

			this.MemoryWrite(FentevoV7Definitions.V9_ADDRESS_MASTER, d);
			Log(Message.DEBUG, "Masters written.", "ClearMasters", this.DeviceId);
		}

		/// <summary>
		/// Offline commands are accepted and ignored.
		/// </summary>
		public void SetOfflineCommands(int systemId, List<PelmeRiaOfflineCommand> offlineCommands) {
		}

		/// <summary>
		/// Packs a name into 5-bit characters, big-endian and left-aligned to whole bytes. Example:
		/// "AB" gives 5-bit values 1 and 2, (1 &lt;&lt; 5) + 2 = 34 in 10 bits, shifted left 6 to
		/// 2176 = 0x0880, returned as 0x08, 0x80.
		/// </summary>
		private byte[] PackUserName(string UserName) {
			// '^' becomes an escape character, so a literal '^' is doubled first and
			// UnPackUserName turns "^^" back into one '^'.
			UserName = UserName.Replace("^", "^^");

			// Digits are replaced by '^' plus a letter, 0 by "^A" up to 9 by "^J"; UnPackUserName
			// reverses this.
			for (int i = 0; i <= 9; i++) UserName = UserName.Replace(i.ToString(), "^" + (char)(i + 65));

			FentevoYUAsciiEncoding enc = new FentevoYUAsciiEncoding();
			byte[] unpackedUserName = enc.GetBytesChangeYU(UserName);

			int unpackedByteIndex = 0;
			int sourceByteLength = unpackedUserName.Length;

			BigInteger packedNumber = new BigInteger(0);
			// Keeps only the low 5 bits of each byte, so at most 20 characters give 100 bits;
			// anything after the 20th character is lost.
			foreach (byte byteToAdd in unpackedUserName) {
				packedNumber <<= 5;
				byte unpackedByte = (byte)(byteToAdd & 0x1F);
				packedNumber += unpackedByte;

				unpackedByteIndex++;
				if (unpackedByteIndex >= 20) break;
			}
			// Shifts left to a byte boundary. Example: 20 characters give 100 bits, 100 % 8 = 4,
			// shift 4, so 104 bits = 13 bytes.
			int numberToShiftLeft = ((unpackedByteIndex * 5) % 8);
			if (numberToShiftLeft > 0) {
				packedNumber <<= (8 - numberToShiftLeft);
			}
			// BigInteger.ToByteArray is little-endian and may add a trailing zero sign byte; that
			// byte is removed and the order reversed to big-endian. An empty name becomes an empty
			// array.
			byte[] packedUserName = packedNumber.ToByteArray();
			if (packedUserName[packedUserName.Length - 1] == 0) Array.Resize(ref packedUserName, packedUserName.Length - 1);
			Array.Reverse(packedUserName);
			return packedUserName;
		}

		/// <summary>
		/// Reverses PackUserName for a 13-byte name field. It reverses the caller's array in place,
		/// so nameData is changed after the call.
		/// </summary>
		private string UnPackUserName(byte[] nameData) {
			if (nameData.Length != 13) throw new Exception("Wrong name data length. Expected 13, got " + nameData.Length.ToString());
			string name = string.Empty;
			Array.Reverse(nameData);
			BitArray arr = new BitArray(nameData);
			int bitIndex = 4;
			byte charToAdd = 0;

			// After the reversal BitArray index 103 is the top bit of the original first byte, so
			// reading downwards gives the bits in packed order; 20 characters use bits 103..4 and
			// the last 3 bits are ignored.
			for (int i = (4 * 26) - 1; i > 0; i--) {
				if (arr.Get(i)) charToAdd = Convert.ToByte(charToAdd + (1 << bitIndex));
				bitIndex--;
				if (bitIndex < 0) {
					// A zero 5-bit value becomes a space, so padding decodes as trailing spaces;
					// other values add 64, for example 1 gives 'A'.
					if (charToAdd != 0) {
						charToAdd += 64;
						name += (char)charToAdd;
					} else
						name += " ";
					charToAdd = 0;
					bitIndex = 4;
				}
			}

			// Escapes are undone digits first and "^^" last, matching the order PackUserName
			// applied them in reverse.
			for (int i = 0; i <= 9; i++)
				name = name.Replace("^" + (char)(i + 65), i.ToString());
			name = name.Replace("^^", "^");

			return name;
		}

		/// <summary>
		/// Writes one interval record per list entry, in list order, so the interval numbers used
		/// by structures are positions in this list.
		/// </summary>
		public void SetTimeIntervals(List<PelmeRiaTimeInterval> intervals) {
			byte[] data = new byte[_Definitions.DefInterval.GetRecordSize() * intervals.Count];
			_Definitions.DefInterval.FirstRecord();
			foreach (PelmeRiaTimeInterval interval in intervals) {
				// Times are stored as minutes since midnight; 08:30 gives 510.
				UInt16 from = (UInt16)(interval.From.Hour * 60 + interval.From.Minute);
				// An end time exactly at midnight is written as 1440, the end of the day, instead
				// of 0.
				UInt16 to = (UInt16)(interval.To == interval.To.Date ? 60 * 24 : interval.To.Hour * 60 + interval.To.Minute);
				_Definitions.DefInterval.SetValue(ref data, "From", from);
				_Definitions.DefInterval.SetValue(ref data, "To", to);
				_Definitions.DefInterval.SetValue(ref data, "Function", interval.IntervalFunction);
				_Definitions.DefInterval.SetValue(ref data, "Monday", interval.Monday);
				_Definitions.DefInterval.SetValue(ref data, "Tuesday", interval.Tuesday);
				_Definitions.DefInterval.SetValue(ref data, "Wednesday", interval.Wednesday);
				_Definitions.DefInterval.SetValue(ref data, "Thursday", interval.Thursday);
				_Definitions.DefInterval.SetValue(ref data, "Friday", interval.Friday);
				_Definitions.DefInterval.SetValue(ref data, "Saturday", interval.Saturday);
				_Definitions.DefInterval.SetValue(ref data, "Sunday", interval.Sunday);
				_Definitions.DefInterval.SetValue(ref data, "Holiday", interval.Holiday);
				_Definitions.DefInterval.SetValue(ref data, "Free", 0);
				_Definitions.DefInterval.NextRecord();
				Log(Message.DEBUG, "Set interval " + interval.Id.ToString() + " - From: " + interval.From.ToString("HH:mm") + ", To: " + interval.To.ToString("HH:mm") + ", Function: " + interval.Function.ToString(), "SetTimeIntervals", this.DeviceId);
			}
			// The times table is cleared before the records are written, so intervals from an
			// earlier upload are removed.
			ClearTable(FentevoV7Definitions.TABLE_TIMES);
			MemoryWrite(FentevoV7Definitions.ADDRESS_TIMES, data, _Definitions.DefInterval.GetRecordSize());
		}

		/// <summary>
		/// Writes the interval width of a structure into settings. A width of 0 is raised to 1, and
		/// V7to9 types store the width plus 6; for example 5 is written as 11. GetStructures
		/// subtracts the 6 again.
		/// </summary>
		private void SetMaxIntervals(int max) {
			if (max == 0) max = 1;
			byte[] item = new byte[1];
			if (FentevoDevices.V7to9Controllers.Contains(this.controllerType)) {
				max += 6;
				item[0] = (byte)max;
				MemoryWrite(FentevoV7Definitions.V9_ADDRESS_SETTINGS + _Definitions.V9DefSettings.GetAddressOf("TimeRecLng"), item);
			} else {
				item[0] = (byte)max;
				MemoryWrite(FentevoV7Definitions.ADDRESS_SETTINGS + _Definitions.DefSettings.GetAddressOf("TimeRecLng"), item);
			}
			this.Settings?.Set("TimeRecLng", max.ToString());
		}

		/// <summary>
		/// Pings the controller until it answers or maxTime milliseconds pass, sleeping
		/// PacketRetryDelay between attempts; giving up throws FentevoExceptionCommunication.
		/// </summary>
		public override void WaitForController(int maxTime = 30000, bool waitForControllerDelay = false) {
			Log(Message.DEBUG, "IN ", "WaitForController", this.DeviceId);
			var sw = Stopwatch.StartNew();
			while (sw.IsRunning && sw.ElapsedMilliseconds < maxTime) {
				if (_Command.Ping(_CommunicationStream, this.Address)) {
					sw.Stop();
					Log(Message.INFO, "Is back after " + sw.ElapsedMilliseconds.ToString() + "ms", "WaitForController", this.DeviceId);
					return;
				} else {
					Log(Message.WARNING, "Failed to ping controller", "WaitForController", this.DeviceId);
					Thread.Sleep(this.PacketRetryDelay);
				}
			}
			sw.Stop();
			Log(Message.ERROR, "Gave up after " + sw.ElapsedMilliseconds.ToString() + "ms", "WaitForController", this.DeviceId);
			throw new FentevoExceptionCommunication("Gave up on controller " + this.DeviceId + " after " + sw.ElapsedMilliseconds.ToString() + "ms");
		}

		/// <summary>
		/// Sends a clear request for one table number; no retry loop wraps it.
		/// </summary>
		public void ClearTable(int table) {
			_Definitions.DefClearTable.NewRecord();
			_Definitions.DefClearTable.SetValue("Const", 3);
			_Definitions.DefClearTable.SetValue("Table", table);
			_Command.Build(Address, _Definitions.DefClearTable.GetRecord());
			_Command.SendAndReceive(_CommunicationStream);
		}
		/// <summary>
		/// Sends the present counter as two bytes, high first; only the low 16 bits are kept.
		/// Example: 300 = 0x012C gives CountH 0x01 and CountL 0x2C.
		/// </summary>
		public void SetPresentCounter(int count) {
			_Definitions.DefSetPresent.NewRecord();
			_Definitions.DefSetPresent.SetValue("Const", 18);
			_Definitions.DefSetPresent.SetValue("Const2", 68);
			_Definitions.DefSetPresent.SetValue("CountH", unchecked((byte)((count >> 8) & 0xFF)));
			_Definitions.DefSetPresent.SetValue("CountL", unchecked((byte)((count >> 0) & 0xFF)));
			_Definitions.DefSetPresent.SetValue("Unused1", 0x0);
			_Definitions.DefSetPresent.SetValue("Unused2", 0x0);
			_Command.Build(Address, _Definitions.DefSetPresent.GetRecord());
			_Command.SendAndReceive(_CommunicationStream);
		}

		/// <summary>
		/// Sets the controller clock to the given time converted into the controller's time zone
		/// and records it as LastSetTime.
		/// </summary>
		public void SetTime(DateTime now, bool checkLastSetTime) {
			DateTime nowInControllerTimeZone = TimeZoneInfo.ConvertTime(now, this.TimeZone);
			// With the check on, a call is skipped only while the time lies strictly after
			// LastSetTime and before LastSetTime plus TimeSetFrequency seconds. Example: frequency
			// 60 and last set 10:00:00; 10:00:30 is skipped, 10:01:00 is sent.
			if (checkLastSetTime && nowInControllerTimeZone > this.LastSetTime && nowInControllerTimeZone < this.LastSetTime.AddSeconds(this.TimeSetFrequency)) return;
			_Definitions.DefSetTime.NewRecord();
			_Definitions.DefSetTime.SetValue("Const", 4);
			_Definitions.DefSetTime.SetValue("Const2", 51);
			// Only the last two digits of the year are sent.
			_Definitions.DefSetTime.SetValue("Year", nowInControllerTimeZone.Year % 100);
			_Definitions.DefSetTime.SetValue("Month", nowInControllerTimeZone.Month);
			_Definitions.DefSetTime.SetValue("Day", nowInControllerTimeZone.Day);
			_Definitions.DefSetTime.SetValue("Hour", nowInControllerTimeZone.Hour);
			_Definitions.DefSetTime.SetValue("Minute", nowInControllerTimeZone.Minute);
			_Definitions.DefSetTime.SetValue("Second", nowInControllerTimeZone.Second);
			// DayOfWeek is passed as the .NET enum value, where Sunday is 0.
			_Definitions.DefSetTime.SetValue("DayOfWeek", nowInControllerTimeZone.DayOfWeek);
			_Command.Build(Address, _Definitions.DefSetTime.GetRecord());
			_Command.SendAndReceive(_CommunicationStream);
			this.LastSetTime = nowInControllerTimeZone;
			connectedControllerDeviceTime = DateTimeUtils.RoundTimeToSeconds(nowInControllerTimeZone);
		}

		/// <summary>
		/// Maps a V9 table name to the start address used by this protocol; the settings table has
		/// a different address for V7to9 types, and unlisted tables throw FentevoExceptionBadData.
		/// </summary>
		private int TranslateV9TableToV7Address(SDKV9Table table) {
			switch (table) {
				case SDKV9Table.Application: return FentevoV7Definitions.ADDRESS_APPLICATION;
				case SDKV9Table.tParameters: return FentevoDevices.V7to9Controllers.Contains(this.controllerType) ? FentevoV7Definitions.V9_ADDRESS_SETTINGS : FentevoV7Definitions.ADDRESS_SETTINGS;
				case SDKV9Table.Users: return FentevoV7Definitions.ADDRESS_USERS;
				case SDKV9Table.UserNames: return FentevoV7Definitions.V9_ADDRESS_NAMES;
				case SDKV9Table.AccessControlStructures: return FentevoV7Definitions.ADDRESS_STRUCTURES;
				case SDKV9Table.tTimeIntervals: return FentevoV7Definitions.ADDRESS_TIMES;
				case SDKV9Table.tMasters: return FentevoV7Definitions.V9_ADDRESS_MASTER;
				case SDKV9Table.KeyTypes: return FentevoV7Definitions.ADDRESS_KEY_TYPES;
				default: throw new FentevoExceptionBadData("Table " + table.ToString() + " has no address over the V7 protocol.");
			}
		}

		/// <summary>
		/// Table address plus offset gives the absolute memory address for the byte-level read.
		/// </summary>
		public override byte[] MemoryRead(SDKV9Table table, int offset, int length, TaskProgress progress = null) {
			int address = TranslateV9TableToV7Address(table) + offset;
			return MemoryRead(address, length);
		}
		private byte[] MemoryRead(int address, int length, TaskProgress progress = null) {
			return MemoryRead(address, length, this.PacketRetryCount, 0, progress);
		}
		/// <summary>
		/// Reads in packets of the length GetPacketLength returns for chunkSize, then one shorter
		/// packet for the remainder. Example with 128-byte packets and length 300: reads at +0 and
		/// +128 of 128 bytes each, then 44 bytes at +256.
		/// </summary>
		private byte[] MemoryRead(int address, int length, int retry, int chunkSize, TaskProgress progress = null) {
			MemoryStream bytesRead = new MemoryStream();
			int maxPayloadSize = GetPacketLength(chunkSize);
			int packetCount = length / maxPayloadSize;
			for (int i = 0; i < packetCount; i++) {
				var data = MemoryPacketRead(address + i * maxPayloadSize, maxPayloadSize, retry);
				bytesRead.Write(data, 0, data.Length);
				progress?.Report(100 * i / packetCount);
			}
			if (length % maxPayloadSize > 0) {
				var data = MemoryPacketRead(address + packetCount * maxPayloadSize, length % maxPayloadSize, retry);
				bytesRead.Write(data, 0, data.Length);
			}
			progress?.Complete();
			return bytesRead.ToArray();
		}
		/// <summary>
		/// Reads one packet. Retry counts extra attempts, so retry 3 allows up to 4 tries with
		/// PacketRetryDelay between; the last exception is rethrown.
		/// </summary>
		private byte[] MemoryPacketRead(int address, int length, int retry) {
			_Definitions.DefMemoryPacketRead.NewRecord();
			_Definitions.DefMemoryPacketRead.SetValue("Const", 6);
			// Address is split into three bytes. Example: 74565 = 0x012345 gives A2 = 0x01, A1 =
			// 0x23, A0 = 0x45.
			_Definitions.DefMemoryPacketRead.SetValue("A2", address / (256 * 256));
			_Definitions.DefMemoryPacketRead.SetValue("A1", (address % (256 * 256)) / 256);
			_Definitions.DefMemoryPacketRead.SetValue("A0", address % 256);
			_Definitions.DefMemoryPacketRead.SetValue("Length", length);

			byte[] record = _Definitions.DefMemoryPacketRead.GetRecord();

			byte[] data = null;
			while (retry >= 0) {
				try {
					Log(Message.DEBUG, "Reading " + length.ToString() + " bytes from controller.", "MemoryPacketRead", "CommLine");
					_Command.Build(Address, record);
					_Command.SendAndReceive(_CommunicationStream);
					data = _Command.GetReplyData();
					Log(Message.DEBUG, "Read " + data.Length.ToString() + " bytes from controller.", "MemoryPacketRead", "CommLine");
					return data;
				} catch (Exception e) {
					retry--;
					if (retry >= 0) {
						Log(Message.DEBUG, "Exception reading data. Retrying..." + retry.ToString(), "MemoryPacketRead", "CommLine");
						Thread.Sleep(this.PacketRetryDelay);
					} else {
						Log(Message.ERROR, "Failed to read data. Exception:" + e.Message, "MemoryPacketRead", "CommLine");
						throw e;
					}
				}
			}
			return data;
		}

		public override void MemoryWrite(SDKV9Table table, int offset, byte[] memory, TaskProgress progress = null) {
			int address = TranslateV9TableToV7Address(table) + offset;
			MemoryWrite(address, memory);
		}
		/// <summary>
		/// Chunk size 0 is passed through to GetPacketLength, which chooses the packet length.
		/// </summary>
		private void MemoryWrite(int address, byte[] memory, TaskProgress progress = null) {
			MemoryWrite(address, memory, 0, progress);
		}
		private void MemoryWrite(int address, byte[] memory, int chunkSize, TaskProgress progress = null) {
			MemoryWrite(address, memory, this.PacketRetryCount, chunkSize, progress);
		}
		/// <summary>
		/// Splits the buffer exactly as MemoryRead does: full packets first, then the remainder.
		/// Each packet is sent with its own retry loop, so a failure part way leaves the earlier
		/// packets written.
		/// </summary>
		private void MemoryWrite(int address, byte[] memory, int retry, int chunkSize, TaskProgress progress = null) {
			int maxPayloadSize = GetPacketLength(chunkSize);
			int packetCount = memory.Length / maxPayloadSize;
			byte[] data;

			for (int i = 0; i < packetCount; i++) {
				data = FentevoByteTable.GetSubArray(memory, i * maxPayloadSize, maxPayloadSize);
				MemoryPacketWrite(address + i * maxPayloadSize, data, retry);
				progress?.Report(100 * i / packetCount);
			}
			if (memory.Length % maxPayloadSize > 0) {
				data = FentevoByteTable.GetSubArray(memory, packetCount * maxPayloadSize, memory.Length % maxPayloadSize);
				MemoryPacketWrite(address + packetCount * maxPayloadSize, data, retry);
			}
			progress?.Complete();
		}

		private void MemoryPacketWrite(int address, byte[] memory) {
			MemoryPacketWrite(address, memory, PacketRetryCount);
		}
		/// <summary>
		/// Write packets reuse the read-packet layout with Const 5 instead of 6 and add the Data
		/// field; the address bytes are split as in MemoryPacketRead.
		/// </summary>
		private void MemoryPacketWrite(int address, byte[] memory, int retry) {
			Log(Message.DEBUG, "V7 Writing " + memory.Length.ToString() + " bytes to controller, address: " + address.ToString("X8"), "MemoryPacketWrite", "CommLine");
			_Definitions.DefMemoryPacketRead.NewRecord();
			_Definitions.DefMemoryPacketRead.SetValue("Const", 5);
			_Definitions.DefMemoryPacketRead.SetValue("A2", address / (256 * 256));
			_Definitions.DefMemoryPacketRead.SetValue("A1", (address % (256 * 256)) / 256);
			_Definitions.DefMemoryPacketRead.SetValue("A0", address % 256);
			_Definitions.DefMemoryPacketRead.SetValue("Length", memory.Length);
			_Definitions.DefMemoryPacketRead.SetValue("Data", memory);
			string d = "";
			// Each byte is logged as ":" plus two hex digits, so 3 bytes give ":01:AB:FF".
			foreach (byte b in memory) d += ":" + b.ToString("X2");
			Log(Message.DEBUG, "Memory write dump: " + d, "MemoryPacketWrite", this.DeviceId);
			byte[] record = _Definitions.DefMemoryPacketRead.GetRecord();
			// Same retry rule as MemoryPacketRead: retry extra attempts, a pause between them, and
			// the last exception rethrown.
			while (retry >= 0) {
				try {
					_Command.Build(Address, record);
					_Command.SendAndReceive(_CommunicationStream);
					return;
				} catch (Exception e) {
					retry--;
					if (retry >= 0) {
						Thread.Sleep(this.PacketRetryDelay);
					} else {
						throw e;
					}
				}
			}
		}

		public override void MemoryCardWrite(int address, byte[] memory, bool writeBack, bool wait) {
			MemoryCardWrite(address, memory, PacketRetryCount, writeBack, wait);
		}
		/// <summary>
		/// Writes card memory with its own Const value 9; address is relative to the start of the
		/// users table. No Length field is set, unlike MemoryPacketWrite.
		/// </summary>
		private void MemoryCardWrite(int address, byte[] memory, int retry, bool writeBack, bool wait) {
			address += FentevoV7Definitions.ADDRESS_USERS; // Memory is relative to cards beginning
			_Definitions.DefMemoryCardWrite.NewRecord();
			_Definitions.DefMemoryCardWrite.SetValue("Const", 9);
			_Definitions.DefMemoryCardWrite.SetValue("A2", address / (256 * 256));
			_Definitions.DefMemoryCardWrite.SetValue("A1", (address % (256 * 256)) / 256);
			_Definitions.DefMemoryCardWrite.SetValue("A0", address % 256);
			_Definitions.DefMemoryCardWrite.SetValue("Data", memory);
			byte[] record = _Definitions.DefMemoryCardWrite.GetRecord();
			while (retry >= 0) {
				try {
					_Command.Build(Address, record);
					_Command.SendAndReceive(_CommunicationStream);
					return;
				} catch (Exception e) {
					retry--;
					if (retry >= 0) {
						Thread.Sleep(this.PacketRetryDelay);
					} else {
						throw e;
					}
				}
			}
		}

		/// <summary>
		/// Writes all texts back to back as one block, each ended by a NUL, so a text's position is
		/// its order in the list.
		/// </summary>
		public void WriteTexts(List<String> texts) {

			bool isV9 = FentevoDevices.V7to9Controllers.Contains(this.controllerType);
			// The Unicode choice for older types comes from InitSettings, not from the
			// controller's current settings.
			bool isUnicodeEnabled = InitSettings.Get("EnableUnicode", true) == "true";

			FentevoUnicodeEncoding unicode = new FentevoUnicodeEncoding();
			FentevoYUAsciiEncoding ascii = new FentevoYUAsciiEncoding();
			byte[] allTextsBytes;

			if (isV9) {
				// V7to9 types take up to 80 characters per text through the Encoding interface;
				// other types take 20 characters, using the Unicode or the YU ASCII encoder.
				allTextsBytes = texts.SelectMany(t => ((Encoding)unicode).GetBytes(t.Truncate(80) + "\0")).ToArray();
			} else {
				if (isUnicodeEnabled) allTextsBytes = texts.SelectMany(t => unicode.GetFentevoBytes(t.Truncate(20) + "\0")).ToArray();
				else allTextsBytes = texts.SelectMany(t => ascii.GetBytesChangeYU(t.Truncate(20) + "\0")).ToArray();
			}

			_Definitions.DefWriteTexts.NewRecord();
			_Definitions.DefWriteTexts.SetValue("AllTexts", allTextsBytes);
			byte[] record = _Definitions.DefWriteTexts.GetRecord();
			MemoryWrite(FentevoV7Definitions.ADDRESS_TEXTS, record);
		}

		/// <summary>
		/// Builds one display record and writes it to display memory; duration and buzzer values
		/// are cut to a byte without overflow checks, so a duration of 300 is sent as 44.
		/// </summary>
		public void DisplayText(FentevoDisplayText displayData) {
			_Definitions.DefDisplayMemory.NewRecord();
			_Definitions.DefDisplayMemory.SetValue("Seconds", unchecked((byte)displayData.Duration));
			_Definitions.DefDisplayMemory.SetValue("Const0", 0);
			_Definitions.DefDisplayMemory.SetValue("PosX", 0);
			_Definitions.DefDisplayMemory.SetValue("PosY", 0);
			_Definitions.DefDisplayMemory.SetValue("Clear", 1);
			_Definitions.DefDisplayMemory.SetValue("BuzzerPulse", unchecked((byte)displayData.BuzzerPulse));
			_Definitions.DefDisplayMemory.SetValue("BuzzerRepeat", unchecked((byte)displayData.BuzzerRepeat));
			_Definitions.DefDisplayMemory.SetValue("BuzzerPause", unchecked((byte)displayData.BuzzerPause));

			bool isUnicodeEnabled = InitSettings.Get("EnableUnicode", true) == "true";
			byte[] displayTextBytes = displayData.GetBytes(connectedControllerDescriptor, isUnicodeEnabled, CommunicationProtocol.simple);

			_Definitions.DefDisplayMemory.SetValue("Text", displayTextBytes);
			byte[] record = _Definitions.DefDisplayMemory.GetRecord();
			// A record over 128 bytes is written in two parts, tail first. Example: a 200-byte
			// record writes bytes 128..199 at ADDRESS_DISPLAY + 128, then bytes 0..127 at
			// ADDRESS_DISPLAY, so the start of the buffer changes last.
			if (record.Length > MAX_PAYLOAD_SIZE) {
				byte[] temp = new byte[record.Length - MAX_PAYLOAD_SIZE];
				Array.Copy(record, MAX_PAYLOAD_SIZE, temp, 0, record.Length - MAX_PAYLOAD_SIZE);
				MemoryWrite(FentevoV7Definitions.ADDRESS_DISPLAY + MAX_PAYLOAD_SIZE, temp);
				temp = new byte[MAX_PAYLOAD_SIZE];
				Array.Copy(record, 0, temp, 0, MAX_PAYLOAD_SIZE);
				MemoryWrite(FentevoV7Definitions.ADDRESS_DISPLAY, temp);
			} else {
				MemoryWrite(FentevoV7Definitions.ADDRESS_DISPLAY, record);
			}
		}
		public void ExecuteFunction(FentevoV7Definitions.FentevoTerminalFunctions function) {
			this.ExecuteFunction((int)function, 0, 0, new byte[0], 0);
		}
		/// <summary>
		/// Writes the reader and function number to the function address as one packet with
		/// retries. Attributes and admin id appear only in the log and the software event.
		/// </summary>
		public void ExecuteFunction(int functionNumber, int functionAttributes, int readerNumber, byte[] data, int adminId) {
			_Definitions.DefExecuteFunction.NewRecord();
			_Definitions.DefExecuteFunction.SetValue("Reader", readerNumber);
			_Definitions.DefExecuteFunction.SetValue("Function", functionNumber);
			MemoryPacketWrite(FentevoV7Definitions.ADDRESS_FUNCTION, _Definitions.DefExecuteFunction.GetRecord());
			Log(Message.DEBUG, "Function = " + functionNumber.ToString() + ", Attributes = " + functionAttributes.ToString() + ", Reader = " + readerNumber.ToString() + ", Admin = " + adminId.ToString(), "ExecuteFunction", this.DeviceId);
			// The software event is generated after the write; GetNewEvents returns pending
			// SoftwareEvents ahead of events read from the controller.
			this.GenerateSoftwareEvent(functionNumber, readerNumber, adminId);
		}

		public override int FindCard(string code) {
			return FindCard(code, this.PacketRetryCount);
		}
		/// <summary>
		/// Asks the controller where a card's user record is; returns -1 when the reply starts with
		/// 0xFF, otherwise a 24-bit address built from the first three reply bytes.
		/// </summary>
		private int FindCard(string code, int retry) {
			GetConnectedControllerType();
			_Definitions.DefFindCard.NewRecord();
			_Definitions.DefFindCard.SetValue("Const", 8);
			byte[] card = new byte[3];
			UInt64 cardNumber = Convert.ToUInt64(code);
			card[0] = (byte)((cardNumber >> 16) & 0xFF);
			card[1] = (byte)((cardNumber >> 8) & 0xFF);
			card[2] = (byte)((cardNumber >> 0) & 0xFF);
			_Definitions.DefFindCard.SetValue("Card", card);
			byte[] record = _Definitions.DefFindCard.GetRecord();
			byte[] data = null;
			while (retry >= 0) {
				try {
					_Command.Build(Address, record);
					_Command.SendAndReceive(_CommunicationStream);
					data = _Command.GetReplyData();
					// A short reply throws inside the retry loop, so it is retried like a
					// communication failure.
					if (data.Length < 3) throw new FentevoExceptionBadData("Got invalid card address from controller");
					if (data[0] == 0xFF) return -1;
					int number = (data[0] << 16) + (data[1] << 8) + data[2];
					// For types outside V7to9Controllers the address is made relative to the users
					// table; for V7to9 types the reply value is returned as is.
					if (!FentevoDevices.V7to9Controllers.Contains(this.connectedControllerType)) {
						number -= FentevoV7Definitions.ADDRESS_USERS;
					}
					return number;
				} catch (Exception e) {
					retry--;
					if (retry >= 0) {
						Thread.Sleep(this.PacketRetryDelay);
					} else {
						throw e;
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// Changes only the expiry of one stored card: locate it, read its first 9 bytes, check the
		/// card number, patch the date bytes, write the bytes back and reload without reset.
		/// </summary>
		public void SetCardValidDate(string card, DateTime date) {
			int index = FindCard(card);
			if (index >= 0) {
				// FindCard returns an offset relative to the users table, so the table start is
				// added back for the read and write.
				index += FentevoV7Definitions.ADDRESS_USERS;
				int size1 = 9;
				byte[] record = MemoryRead(index, size1);
				// The first three bytes are the card number, big-endian, as SetData writes them; a
				// mismatch stops before any write.
				string cardOnController = ((record[0] << 16) + (record[1] << 8) + record[2]).ToString();
				if (cardOnController != card) throw new FentevoExceptionBadData("Got different card from controller " + cardOnController + ". Expected " + card);
				_Definitions.DefUser.FirstRecord();
				// Same packing as in SetData, low byte in ValidTillByte0. Example: 2025-03-15
				// gives 0x326F, so bytes 0x6F and 0x32.
				ushort d = (ushort)(((date.Year % 100) << 9) + (date.Month << 5) + date.Day);
				_Definitions.DefUser.SetValue(ref record, "ValidTillByte0", ((byte)((d >> (8 * 0)) & 0xFF)));
				_Definitions.DefUser.SetValue(ref record, "ValidTillByte1", ((byte)((d >> (8 * 1)) & 0xFF)));
				// Date validation is turned on only for years after 2000; earlier dates store the
				// packed value with validation off.
				if (date.Year > 2000) {
					_Definitions.DefUser.SetValue(ref record, "DateValidation", 255);
				} else {
					_Definitions.DefUser.SetValue(ref record, "DateValidation", 0);
				}
				MemoryWrite(index, record);
				Commit(false);
			} else throw new FentevoExceptionBadData("Card " + card + " not found on controller.");
		}

		/// <summary>
		/// Decodes a packed 4-byte time. Only the parity of the year is stored, so the year is the
		/// current year when parities match and the year before otherwise. Example in 2025: bit 1
		/// gives 2025, bit 0 gives 2024.
		/// </summary>
		private DateTime UnpackTime(byte[] packedTime) {
			int month = FentevoByteTable.GetBits(packedTime[0], 1, 4);
			int day = FentevoByteTable.GetBits(packedTime, 5, 5);
			int hour = FentevoByteTable.GetBits(packedTime, 10, 5);
			int minute = FentevoByteTable.GetBits(packedTime, 15, 6);
			int second = FentevoByteTable.GetBits(packedTime, 21, 6);
			int currentYear = FentevoByteTable.GetBits(packedTime, 0, 1);
			if (currentYear % 2 == DateTime.Now.Year % 2) {
				currentYear = DateTime.Now.Year;
			} else {
				currentYear = DateTime.Now.Year - 1;
			}
			// A stored 1 January 00:00:00 is replaced by the current local time rounded to
			// seconds.
			if ((month == 1) && (day == 1) && (hour == 0) && (minute == 0) && (second == 0)) {
				Log(Message.INFO, "Setting time on SpiderV9 event  ", "UnpackTime", this.DeviceId);
				return DateTimeUtils.RoundTimeToSeconds(DateTime.Now);
			}
			// Invalid field values, such as month 0 or day 31 in a 30-day month, make the DateTime
			// constructor throw; the error is logged and DateTime.MinValue is returned.
			try {
				return new DateTime(currentYear, month, day, hour, minute, second, DateTimeKind.Unspecified);
			} catch (Exception e) {
				Log(Message.ERROR, "Event unpack time exception: " + e.Message + " Time " + currentYear.ToString() + " " + month.ToString() + " " + day.ToString() + " " + hour.ToString() + " " + minute.ToString() + " " + second.ToString(), "UnpackTime", this.DeviceId);
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Clears the duplicate-check reference and the poll flag, so the next poll starts as if
		/// none had happened before.
		/// </summary>
		public void ResetEventFlags() {
			this.LastReceivedEvent = new FentevoEvent();
			StatusFlag = 0x60;
		}

		/// <summary>
		/// Returns queued software events first, then events from one poll. The poll also updates
		/// the controller clock at most once per TimeSetFrequency through SetTime's check.
		/// </summary>
		public List<FentevoEvent> GetNewEvents() {
			var newEvents = new List<FentevoEvent>();
			// get individual software events first
			if (SoftwareEvents.Count > 0) {
				newEvents.AddRange(SoftwareEvents);
				SoftwareEvents.Clear();
			}
			GetConnectedControllerType();
			SetTime(DateTime.Now, true);
			_Definitions.DefStatusAndEvents.NewRecord();
			_Definitions.DefStatusAndEvents.SetValue("Const", 7);
			_Definitions.DefStatusAndEvents.SetValue("Flag", StatusFlag);
			byte[] record = _Definitions.DefStatusAndEvents.GetRecord();
			_Command.Build(Address, record);
			_Command.SetReplyMode(FentevoV7Command.ReplyMode.Normal);
			_Command.SendAndReceive(_CommunicationStream);
			byte[] data = _Command.GetReplyData();
			// A reply of at least 7 bytes carries the status header; only the output byte is kept
			// in a field.
			if (data.Length >= 7) {
				byte allInput = (byte)_Definitions.DefStatus.GetValue(data, "AllInput");
				byte allOutput = (byte)_Definitions.DefStatus.GetValue(data, "AllOutput");
				byte allReaderBlocked = (byte)_Definitions.DefStatus.GetValue(data, "AllReaderBlocked");
				byte allBreakIn = (byte)_Definitions.DefStatus.GetValue(data, "AllBreakIn");
				StatusAllOutput = allOutput;
			}
			// A reply without room for even one event counts as empty, and the flag goes back to
			// 0x60.
			if (data.Length < 8) {
				// no events
				StatusFlag = 0x60;
				return newEvents;
			}
			// Bit 4 toggles and bit 5 is cleared per batch: 0x60 becomes 0x50, then 0x40, then
			// 0x50 again, alternating until a poll returns no events.
			StatusFlag = (byte)((StatusFlag ^ 0x10) & 0xDF);
			// Events follow the 7-byte header, 8 bytes each; trailing bytes short of a full event
			// are ignored. Example: a 31-byte reply holds 3 events.
			int numberOfEvents = (data.Length - 7) / EVENT_LENGTH;
			// The event definition is repositioned to the first event after the header; NextRecord
			// at the end of each pass moves to the next 8 bytes.
			_Definitions.DefEvent.SetOffset(7);
			_Definitions.DefEvent.SetRecordSize(EVENT_LENGTH);
			var receivedAt = DateTime.Now;
			for (int i = 0; i < numberOfEvents; i++) {
				var jEvent = new FentevoEvent(receivedAt);
				byte[] dtime = (byte[])_Definitions.DefEvent.GetValue(data, "DateTime", 4);
				jEvent.Time = UnpackTime(dtime);
				jEvent.UTCOffset = this.GetUTCOffset(jEvent.Time);
				jEvent.DSTDelta = this.GetDSTDelta(jEvent.Time);
				jEvent.ControllerId = this.Id;
				jEvent.Address = this.Address;
				jEvent.Reader = (byte)_Definitions.DefEvent.GetValue(data, "Reader");
				byte[] card = (byte[])_Definitions.DefEvent.GetValue(data, "Card", 3);
				int cardNumber = card[0] * 256 * 256 + card[1] * 256 + card[2];
				jEvent.UserToken = cardNumber.ToString();
				// Key events take the key number from the top 5 bits of the Key byte, for example
				// 0x28 >> 3 = 5, and remap event 0 and event 5 to other event ids.
				if ((byte)_Definitions.DefEvent.GetValue(data, "HasKey") > 0) {
					jEvent.Key = (byte)_Definitions.DefEvent.GetValue(data, "Key");
					jEvent.Key = (byte)(jEvent.Key >> 3);
					jEvent.EventId = (byte)_Definitions.DefEvent.GetValue(data, "KeyEvent");
					switch (jEvent.EventId) {
						case 0:
							Log(Message.WARNING, "Remapping event type from Undefined (0) to CardX (16) on " + jEvent.ToString(), "GetNewEvents", this.DeviceId, 3);
							jEvent.EventId = (byte)(FentevoGenericEvents.UNDEFINED_CARDX);
							break;
						case 5:
							Log(Message.WARNING, "Remapping event type from Auto_off (5) to Error (13) on " + jEvent.ToString(), "GetNewEvents", this.DeviceId, 3);
							jEvent.EventId = 13;
							break;
					}
				} else {
					jEvent.Key = 0;
					jEvent.EventId = (byte)_Definitions.DefEvent.GetValue(data, "Event");
				}
				jEvent.CardIdType = -1;

				// Only an exact repeat of the immediately preceding accepted event is dropped; an
				// earlier event seen again later is kept.
				if (LastReceivedEvent.Time == jEvent.Time &&
							LastReceivedEvent.Key == jEvent.Key &&
							LastReceivedEvent.UserToken == jEvent.UserToken &&
							LastReceivedEvent.EventId == jEvent.EventId &&
							LastReceivedEvent.ControllerId == jEvent.ControllerId &&
							LastReceivedEvent.Reader == jEvent.Reader) {
					Log(Message.ERROR, "DUPLICATE event " + jEvent.ToString(), "GetNewEvents", this.DeviceId);
				} else {
					// For event 46 the card field holds reader and event: reader = card / 100 and
					// event = card % 100, for example 1203 gives reader 12 and event 3; the user
					// token is then cleared to "0".
					if (jEvent.EventId == 46) {
						Log(Message.DEBUG, "Dbx IO MODULE event " + jEvent.ToString(), "GetNewEvents", this.DeviceId, 6);
						jEvent.Reader = (cardNumber / 100);
						jEvent.EventId = (byte)(cardNumber % 100);
						jEvent.UserToken = "0";
						Log(Message.DEBUG, "Remaped Dbx IO MODULE event " + jEvent.ToString(), "GetNewEvents", this.DeviceId);
					}
					newEvents.Add(jEvent);
					LastReceivedEvent = jEvent;
				}

				_Definitions.DefEvent.NextRecord();
			}
			return newEvents;
		}

		/// <summary>
		/// Writes one record per holiday after clearing the holidays table.
		/// </summary>
		public void SetHolidays(List<PelmeRiaHoliday> holidays) {
			byte[] data = new byte[_Definitions.DefHoliday.GetRecordSize() * holidays.Count];
			_Definitions.DefHoliday.FirstRecord();
			byte[] d = new byte[2];
			foreach (PelmeRiaHoliday holiday in holidays) {
				// Packed like ValidTill dates but stored high byte first. Example: 2025-03-15
				// gives 0x326F, stored as 0x32, 0x6F.
				int value = ((holiday.Date.Year % 100) << 9) + (holiday.Date.Month << 5) + holiday.Date.Day;
				d[0] = (byte)(value >> 8);
				d[1] = (byte)(value & 0xFF);
				_Definitions.DefHoliday.SetValue(ref data, "Date", d);
				_Definitions.DefHoliday.SetValue(ref data, "Free", 0);
				_Definitions.DefHoliday.NextRecord();
			}
			ClearTable(FentevoV7Definitions.TABLE_HOLIDAYS);
			MemoryWrite(FentevoV7Definitions.ADDRESS_HOLIDAYS, data, _Definitions.DefHoliday.GetRecordSize());
		}

		/// <summary>
		/// The event-macro table is one record holding settings for events 0..63; every slot is
		/// zeroed first, so events absent from the list end up with level 0 and macro 0.
		/// </summary>
		public void SetEventMacros(List<PelmeRiaEventMacro> eventMacros) {
			byte[] data = new byte[_Definitions.DefEventMacro.GetRecordSize()];
			_Definitions.DefEventMacro.FirstRecord();
			for (int i = 0; i < 64; i++) {
				_Definitions.DefEventMacro.SetValue(ref data, "Event" + i.ToString() + "RecordLevel", "0");
				_Definitions.DefEventMacro.SetValue(ref data, "Event" + i.ToString() + "Macro", "0");
			}
			foreach (PelmeRiaEventMacro item in eventMacros) {
				// Event ids of 64 or more have no slot and are skipped; a later item for the same
				// event overwrites an earlier one.
				if (item.EventId >= 64) continue;
				string name = "Event" + item.EventId.ToString();
				_Definitions.DefEventMacro.SetValue(ref data, name + "RecordLevel", (byte)item.RecordLevel);
				_Definitions.DefEventMacro.SetValue(ref data, name + "Macro", (byte)item.MacroId);
			}
			ClearTable(FentevoV7Definitions.TABLE_EVENT_MACROS);
			MemoryWrite(FentevoV7Definitions.ADDRESS_EVENT_MACROS, data);
		}

		public void SetSmartMacros2(List<PelmeRiaMacro2> smartMacros2) {
		}
		public void SetSmartRoutines(List<PelmeRiaSmartRoutines> SmartRoutines) {
		}

		/// <summary>
		/// Writes one macro record per list entry; all values are cast to byte or ushort without
		/// checks, so larger values keep only their low bits.
		/// </summary>
		public void SetMacros(List<PelmeRiaMacro> macros) {
			byte[] data = new byte[_Definitions.DefMacro.GetRecordSize() * macros.Count];
			_Definitions.DefMacro.FirstRecord();
			foreach (PelmeRiaMacro macro in macros) {
				_Definitions.DefMacro.SetValue(ref data, "EventId", (byte)macro.EventId);
				_Definitions.DefMacro.SetValue(ref data, "Reader", (byte)macro.EventReader);
				// Output values from 65533 to 65535 are stored unchanged; any other value goes
				// through ConvertToFentevoTime first.
				if ((macro.Output0 <= 65532) || (macro.Output0 > 65535))
					_Definitions.DefMacro.SetValue(ref data, "Output0", (ushort)this.ConvertToFentevoTime(macro.Output0));
				else _Definitions.DefMacro.SetValue(ref data, "Output0", (ushort)macro.Output0);
				if ((macro.Output1 <= 65532) || (macro.Output1 > 65535))
					_Definitions.DefMacro.SetValue(ref data, "Output1", (ushort)this.ConvertToFentevoTime(macro.Output1));
				else _Definitions.DefMacro.SetValue(ref data, "Output1", (ushort)macro.Output1);
				if ((macro.Output2 <= 65532) || (macro.Output2 > 65535))
					_Definitions.DefMacro.SetValue(ref data, "Output2", (ushort)this.ConvertToFentevoTime(macro.Output2));
				else _Definitions.DefMacro.SetValue(ref data, "Output2", (ushort)macro.Output2);
				if ((macro.Output3 <= 65532) || (macro.Output3 > 65535))
					_Definitions.DefMacro.SetValue(ref data, "Output3", (ushort)this.ConvertToFentevoTime(macro.Output3));
				else _Definitions.DefMacro.SetValue(ref data, "Output3", (ushort)macro.Output3);
				_Definitions.DefMacro.SetValue(ref data, "Input0Macro", (byte)macro.Input0Macro);
				_Definitions.DefMacro.SetValue(ref data, "Input0Condition", (byte)macro.Input0Condition);
				_Definitions.DefMacro.SetValue(ref data, "Input1Macro", (byte)macro.Input1Macro);
				_Definitions.DefMacro.SetValue(ref data, "Input1Condition", (byte)macro.Input1Condition);
				_Definitions.DefMacro.SetValue(ref data, "Input2Macro", (byte)macro.Input2Macro);
				_Definitions.DefMacro.SetValue(ref data, "Input2Condition", (byte)macro.Input2Condition);
				_Definitions.DefMacro.SetValue(ref data, "Input3Macro", (byte)macro.Input3Macro);
				_Definitions.DefMacro.SetValue(ref data, "Input3Condition", (byte)macro.Input3Condition);
				_Definitions.DefMacro.SetValue(ref data, "Input4Macro", (byte)macro.Input4Macro);
				_Definitions.DefMacro.SetValue(ref data, "Input4Condition", (byte)macro.Input4Condition);
				_Definitions.DefMacro.SetValue(ref data, "Input5Macro", (byte)macro.Input5Macro);
				_Definitions.DefMacro.SetValue(ref data, "Input5Condition", (byte)macro.Input5Condition);
				_Definitions.DefMacro.SetValue(ref data, "Input6Macro", (byte)macro.Input6Macro);
				_Definitions.DefMacro.SetValue(ref data, "Input6Condition", (byte)macro.Input6Condition);
				_Definitions.DefMacro.SetValue(ref data, "Input7Macro", (byte)macro.Input7Macro);
				_Definitions.DefMacro.SetValue(ref data, "Input7Condition", (byte)macro.Input7Condition);
				// A duration equal to MacroClearTime is stored unchanged; any other duration is
				// converted with ConvertToFentevoTime.
				if (macro.Time0Duration != FentevoV7Definitions.MacroClearTime)
					 _Definitions.DefMacro.SetValue(ref data, "Time0Duration", (ushort)this.ConvertToFentevoTime(macro.Time0Duration));
				else _Definitions.DefMacro.SetValue(ref data, "Time0Duration", (ushort)macro.Time0Duration);

				_Definitions.DefMacro.SetValue(ref data, "Time0Macro", (byte)macro.Time0Macro);
				if (macro.Time1Duration != FentevoV7Definitions.MacroClearTime)
					 _Definitions.DefMacro.SetValue(ref data, "Time1Duration", (ushort)this.ConvertToFentevoTime(macro.Time1Duration));
				else _Definitions.DefMacro.SetValue(ref data, "Time1Duration", (ushort)macro.Time1Duration);
				_Definitions.DefMacro.SetValue(ref data, "Time1Macro", (byte)macro.Time1Macro);
				if (macro.Time2Duration != FentevoV7Definitions.MacroClearTime)
					 _Definitions.DefMacro.SetValue(ref data, "Time2Duration", (ushort)this.ConvertToFentevoTime(macro.Time2Duration));
				else _Definitions.DefMacro.SetValue(ref data, "Time2Duration", (ushort)macro.Time2Duration);
				_Definitions.DefMacro.SetValue(ref data, "Time2Macro", (byte)macro.Time2Macro);
				if (macro.Time3Duration != FentevoV7Definitions.MacroClearTime)
					 _Definitions.DefMacro.SetValue(ref data, "Time3Duration", (ushort)this.ConvertToFentevoTime(macro.Time3Duration));
				else _Definitions.DefMacro.SetValue(ref data, "Time3Duration", (ushort)macro.Time3Duration);
				_Definitions.DefMacro.SetValue(ref data, "Time3Macro", (byte)macro.Time3Macro);
				_Definitions.DefMacro.SetValue(ref data, "Reader1", (byte)macro.Reader1);
				_Definitions.DefMacro.SetValue(ref data, "Reader2", (byte)macro.Reader2);
				_Definitions.DefMacro.SetValue(ref data, "Reader3", (byte)macro.Reader3);
				_Definitions.DefMacro.SetValue(ref data, "Reader4", (byte)macro.Reader4);
				_Definitions.DefMacro.NextRecord();
			}
			ClearTable(FentevoV7Definitions.TABLE_MACROS);
			MemoryWrite(FentevoV7Definitions.ADDRESS_MACROS, data, _Definitions.DefMacro.GetRecordSize());
		}

		/// <summary>
		/// Reads user records 10 at a time from the start of the users table until a record whose
		/// card number is 0xFFFFFF, decoding only the fields that fit in the controller's record
		/// length.
		/// </summary>
		public List<FentevoData> GetUsers() {
			Log(Message.INFO, "IN GetUsers");
			List<FentevoData> users = new List<FentevoData>();
			FentevoData settings = GetSettings();
			this.UserLength = Convert.ToByte(settings.Get("CardLng"));
			Log(Message.INFO, "CardLng= " + this.UserLength.ToString());
			int maxUsersPerMemoryRead = 10;
			int address = 0;
			byte[] record = MemoryRead(FentevoV7Definitions.ADDRESS_USERS + address, maxUsersPerMemoryRead * this.UserLength);
			_Definitions.DefUser.SetRecordSize(this.UserLength);
			_Definitions.DefUser.FirstRecord();
			UInt32 card = 0;
			int c = 0;

			// A card of 0xFFFFFF ends the loop without adding a user.
			while (card != 0xFFFFFF) {
				FentevoData user = new FentevoData();
				byte[] l = (byte[])_Definitions.DefUser.GetValue(record, "Card", 3);
				card = ((UInt32)l[0] << 16) + ((UInt32)l[1] << 8) + (UInt32)l[2];

				if (card == 0xFFFFFF) {
					// do nothing
				} else {
					user.Set("Card", card.ToString());
					user.Set("Group", Convert.ToString(_Definitions.DefUser.GetValue(record, "Group")));
					// Fields are read only when the record is long enough: 5 bytes for flags, 6
					// for link code, 8 for expiry and 12 for the packed name.
					if (this.UserLength >= 5) user.Set("Master", Convert.ToString(Convert.ToBoolean(((byte)_Definitions.DefUser.GetValue(record, "Master") > 0) ? 1 : 0)));
					if (this.UserLength >= 5) user.Set("KeypadCard", Convert.ToString(Convert.ToBoolean(((byte)_Definitions.DefUser.GetValue(record, "KeypadCard") > 0) ? 1 : 0)));
					if (this.UserLength >= 5) user.Set("Lost", Convert.ToString(Convert.ToBoolean(((byte)_Definitions.DefUser.GetValue(record, "Lost") > 0) ? 1 : 0)));
					if (this.UserLength >= 6) user.Set("LinkCode", Convert.ToString((byte)_Definitions.DefUser.GetValue(record, "LinkCode")));
					if (this.UserLength >= 8) {
						UInt16 validTill = Convert.ToUInt16((((byte)_Definitions.DefUser.GetValue(record, "ValidTillByte1")) << 8) + (byte)_Definitions.DefUser.GetValue(record, "ValidTillByte0"));
						user.Set("ValidTill", UnPackDate(validTill).ToString());
					}
					if (this.UserLength >= 12) {
						byte[] name = (byte[])_Definitions.DefUser.GetValue(record, "Name");
						string nameStr = UnPackUserName(name);
						user.Set("Name", nameStr);
					}
					users.Add(user);
					_Definitions.DefUser.NextRecord();
					c++;
					// After 10 users the next 10 records are read and the cursor goes back to the
					// first record; card is reset to 0 so the loop continues.
					if (c == maxUsersPerMemoryRead) {
						address += maxUsersPerMemoryRead * this.UserLength;
						record = MemoryRead(FentevoV7Definitions.ADDRESS_USERS + address, maxUsersPerMemoryRead * this.UserLength);
						_Definitions.DefUser.SetRecordSize(this.UserLength);
						_Definitions.DefUser.FirstRecord();
						card = 0;
						c = 0;
					}
				}
			}
			return users;
		}
		/// <summary>
		/// Reads the first 20 structure records only, each 6 bytes plus the interval width taken
		/// from TimeRecLng.
		/// </summary>
		public List<FentevoData> GetStructures() {
			List<FentevoData> structures = new List<FentevoData>();
			FentevoData settings = GetSettings();
			// V7to9 types store the width plus 6 (see SetMaxIntervals), so 6 is subtracted back.
			// Example: TimeRecLng 11 gives 5 intervals and 11-byte records.
			int intervalsCountInStruct = Convert.ToInt32(settings.Get("TimeRecLng")) - (FentevoDevices.V7to9Controllers.Contains(this.controllerType) ? 6 : 0);
			int structureLength = 6 + intervalsCountInStruct;
			int maxStructuresPerMemoryRead = 20;
			byte[] record = MemoryRead(FentevoV7Definitions.ADDRESS_STRUCTURES, maxStructuresPerMemoryRead * structureLength);
			_Definitions.DefStructure.SetRecordSize(structureLength);
			_Definitions.DefStructure.FirstRecord();
			for (int i = 1; i <= maxStructuresPerMemoryRead; i++) {
				FentevoData structure = new FentevoData();
				structure.Set("GroupL", Convert.ToString(_Definitions.DefStructure.GetValue(record, "GroupL")));
				structure.Set("GroupH", Convert.ToString(_Definitions.DefStructure.GetValue(record, "GroupH")));
				structure.Set("ReaderL", Convert.ToString(_Definitions.DefStructure.GetValue(record, "ReaderL")));
				structure.Set("ReaderH", Convert.ToString(_Definitions.DefStructure.GetValue(record, "ReaderH")));
				structure.Set("PLC", Convert.ToString(_Definitions.DefStructure.GetValue(record, "PLC")));
				structure.Set("Function", Convert.ToString(_Definitions.DefStructure.GetValue(record, "Function")));
				byte[] Intervals = (byte[])_Definitions.DefStructure.GetValue(record, "Intervals", intervalsCountInStruct);
				string ss = "";
				// Interval numbers are joined as text, each followed by ", ".
				for (int j = 0; j < Intervals.Length; j++) ss = ss + Intervals[j].ToString() + ", ";
				structure.Set("Intervals", ss);
				Console.WriteLine("INTERVAL-----" + structure.ToString());
				structures.Add(structure);
				_Definitions.DefStructure.NextRecord();
			}
			return structures;
		}

		/// <summary>
		/// Reset selects the reset function, otherwise reload; in both cases the controller is
		/// pinged for up to 30 seconds afterwards.
		/// </summary>
		public override void Commit(bool reset, bool silent = false, bool waitForControllerDelay = false) {
			var function = (reset ? FentevoV7Definitions.FentevoTerminalFunctions.FUNCTION_RESET : FentevoV7Definitions.FentevoTerminalFunctions.FUNCTION_RELOAD);
			ExecuteFunction(function);
			WaitForController(30000, false);
		}

		/// <summary>
		/// Uploads a firmware image packet by packet after clearing the firmware table, then
		/// activates it and records the version read from the image.
		/// </summary>
		public void FirmwareUpload(byte[] newFirmware, TaskProgress progress = null) {
			GetConnectedControllerType();
			var factoryAddress = FentevoDevices.GetDefaultAddress(this.connectedControllerDescriptor.controllerKind);
			this.CheckAddress(factoryAddress);
			ClearTable(FentevoV7Definitions.TABLE_FIRMWARE);

			int targetAddress = FentevoV7Definitions.ADDRESS_FIRMWARE;
			// Models whose name starts with a digit use the larger firmware address; a first
			// character of '2' or '4' also adds a 50 ms pause after each full packet.
			var c = GetSettingValue("Model").ToUpper()[0];
			if (c >= '0' && c <= '9') {
				targetAddress = FentevoV7Definitions.ADDRESS_FIRMWARE_BIG;
			}

			int i;
			byte[] data;
			// Packets use MaximumPayloadSize from Add with 15 retries each, not the generic packet
			// length used by MemoryWrite.
			int packetCount = newFirmware.Length / MaximumPayloadSize;
			try {
				bool isBio = (c == '2' || c == '4');
				for (i = 0; i < packetCount; i++) {
					data = FentevoByteTable.GetSubArray(newFirmware, i * MaximumPayloadSize, MaximumPayloadSize);
					MemoryPacketWrite(targetAddress + i * MaximumPayloadSize, data, 15);
					progress?.Report(97 * i / packetCount, "FIRMWARE_UPLOAD_INPROGRESS");
					if (isBio) {
						Thread.Sleep(50);
					}
				}
				if (newFirmware.Length % MaximumPayloadSize > 0) {
					data = FentevoByteTable.GetSubArray(newFirmware, packetCount * MaximumPayloadSize, newFirmware.Length % MaximumPayloadSize);
					MemoryPacketWrite(targetAddress + packetCount * MaximumPayloadSize, data, 15);
					progress?.Report(98, "FIRMWARE_UPLOAD_INPROGRESS");
				}

				// Clearing the activation table is the step that follows the last firmware packet.
				this.ClearTable(FentevoV7Definitions.TABLE_ACTIVATE_FIRMWARE);
				progress?.Report(99, "FIRMWARE_UPLOAD_INPROGRESS");

				int major = 9;
				// Major is fixed at 9; minor and build come from bytes 4110 and 4111 of the image,
				// and a shorter image throws here and is handled by the catch below.
				int minor = newFirmware[4110];
				int build = newFirmware[4111];
				this.SetConnectedControllerVersion(major, minor, build, CommunicationProtocol.simple);
				this.SetConnectedControllerCommitOptions();

				progress?.Complete();
			} catch (Exception e) {
				Log(Message.ERROR, "Error uploading firmware: " + e.Message + "\n" + e.InnerException?.ToString(), "FirmwareUpload", "");
				progress?.Fail(e.Message);
				if (progress == null) throw;
				return;
			}
		}
		public void UploadFile(byte[] data, byte table, TaskProgress progress = null) {
		}
		/// <summary>
		/// Only key managers and master controllers are asked for key-manager status; other types
		/// send nothing.
		/// </summary>
		public void GetKeyManagerStatus() {
			if (this.controllerType == ControllerType.KEY_MANAGER || this.controllerType == ControllerType.Master_controller) ExecuteFunction(FentevoV7Definitions.FentevoTerminalFunctions.FUNCTION_DXB_KEY_MANAGER_STATUS);
		}

		/// <summary>
		/// Swaps the first and third bytes of a colour and drops anything above 24 bits. Example:
		/// 0x112233 gives 0x11 + 0x2200 + 0x330000 = 0x332211.
		/// </summary>
		private int Color2BGR(int RGBColor) {
			int BGRColor = (RGBColor & (0xFF << (2 * 8))) >> (2 * 8);
			BGRColor = BGRColor + (RGBColor & (0xFF << (1 * 8)));
			BGRColor = BGRColor + ((RGBColor & (0xFF << (0 * 8))) << (2 * 8));
			return BGRColor;
		}

		/// <summary>
		/// Sends an empty keypad, marks the keypad as changed, then commits with reset.
		/// </summary>
		public void ResetScrKeypad(TaskProgress progress = null) {
			this.SetScrKeypad(new PelmeRiaScrKeypad(), progress);
			var addr = this._Definitions.V9DefFixed.GetAddressOf("KeypadChanged"); // Workaround to notify BIO devices about change
			this.MemoryWrite(SDKV9Table.CONTROLLER_STATUS, addr, new Byte[] { 0xFF });
			this.Commit(true);
		}
		/// <summary>
		/// Only V7to9 types are changed. Buttons, when present, are written as screen-keypad
		/// records; screen models then get display colours and stream settings written as system
		/// settings.
		/// </summary>
		public void SetScrKeypad(PelmeRiaScrKeypad keypad, TaskProgress progress = null) {
			if (FentevoDevices.V7to9Controllers.Contains(this.connectedControllerType)) {
				int textColor = 0xffffff;
				int bgColor = 0;

				if (keypad.Buttons != null && keypad.Buttons.Count > 0) {
					// A keypad designed for another screen resolution is rejected before anything
					// is written.
					if ((this.connectedControllerDescriptor.screenResoluton != keypad.Resolution))
						throw new FentevoException("Connected controller model " + this.connectedControllerModel + " not compatible with screen keypad resolution " + keypad.Resolution.ToString() + "!");
					byte[] data = new byte[_Definitions.V9DefScreenKeyboard.GetRecordSize() * keypad.Buttons.Count];
					_Definitions.V9DefScreenKeyboard.FirstRecord();
					foreach (PelmeRiaScrKeypadButton button in keypad.Buttons) {
						int textNum = button.TextNum;
						// A type 3 button supplies the background and text colours used in the
						// settings below; with no such button text stays 0xFFFFFF and background
						// 0.
						if (button.ButtonType == 3) {
							bgColor = button.FGColor;
							textColor = button.TXTColor;
						} else if (button.TextNum == 0 && button.ButtonType == 4) {
							textNum = 20 + button.KeyCode;
						}
						// Button colours are written with red and blue swapped by Color2BGR; the
						// colour settings below are written without that swap.
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdFGColor", Color2BGR(button.FGColor));
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdTXTColor", Color2BGR(button.TXTColor));
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdBrdColor", Color2BGR(button.BrdColor));
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdButtonType", button.ButtonType);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdFlagsOrientation", button.Orientation);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdFlagsBorder", button.Border);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdFlagsPressed", button.Pressed);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdFlagsImage", button.Image);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdPosX", button.PosX);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdPosY", button.PosY);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdLenX", button.LenX);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdLenY", button.LenY);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdTextNum", textNum);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdCharCode", button.CharCode);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdKeyCode", button.KeyCode);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdBtnFunction", button.BtnFunction);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdTxtOffsetX", button.TxtOffsetX);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdTxtOffsetY", button.TxtOffsetY);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdFontPixelsX", button.FontPixelsX);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdFontPixelsY", button.FontPixelsY);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdFontThikness", button.FontThikness);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdCharSpacingX", button.CharSpacingX);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdCharSpacingY", button.CharSpacingY);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdNewKeypadLevel", button.NewKeypadLevel);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdKeypadLevel", button.KeypadLevel);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdEventNumber", button.EventNumber);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdParameter0", button.Parameter0);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdImageNumber", button.ImageNumber);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdSoundNumber", button.SoundNumber);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdImageANumber", button.ImageANumber);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdImageBNumber", button.ImageBNumber);
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdImageCNumber", button.ImageCNumber);
						// The unused tail of each button record is filled with 0xFF.
						byte[] SKbdFree = new byte[_Definitions.V9DefScreenKeyboard.GetItem("SKbdFree").GetLength()];
						for (int i = 0; i < SKbdFree.Length; i++) {
							SKbdFree[i] = 0xFF;
						}
						_Definitions.V9DefScreenKeyboard.SetValue(ref data, "SKbdFree", SKbdFree);
						_Definitions.V9DefScreenKeyboard.NextRecord();
					}
					MemoryWrite(FentevoV7Definitions.V9_ADDRESS_SCREEN_KEYPAD, data, _Definitions.V9DefScreenKeyboard.GetRecordSize());
				}
				// Settings are written only for models with a real screen; models with no screen
				// or only a logo screen get no settings.
				if (this.connectedControllerDescriptor.screenResoluton != ScreenResoluton.NOT_SCREEN && this.connectedControllerDescriptor.screenResoluton != ScreenResoluton.LOGO_SCREEN) {

					FentevoData set = new FentevoData();
					set.Add("FlagsTransparentDisplay", keypad.Transparent);//bit12

					// A null address list is replaced on the caller's keypad object itself.
					if (keypad.StreamIPAddresses == null) {
						keypad.StreamIPAddresses = new List<string>();
					}

					for (int i = 0; i < 3; i++) {
						string ip;
						if (i < keypad.StreamIPAddresses.Count) {
							ip = keypad.StreamIPAddresses[i];
						} else {
							ip = "0.0.0.0";
						}

						set.Set("IPV4StreamAddress" + (i + 1), ip);
					}

					set.Set("IPV4StreamNetPort", keypad.StreamPortNumber.ToString());

					// Colours are written as six upper-case hex digits, for example 255 becomes
					// "0000FF".
					set.Add("ColorsText", textColor.ToString("X6"));
					set.Add("ColorsBackground", bgColor.ToString("X6"));
					set.Add("ColorsHighlight", keypad.HighlightColor.ToString("X6"));
					set.Add("ColorsStatus", keypad.StatusColor.ToString("X6"));
					set.Add("ColorsPassive", keypad.PassiveColor.ToString("X6"));
					UpdateSystemSettings(set);
				}
			}
			progress?.Complete();
		}

		/// <summary>
		/// Protocol-card operations are not available over this protocol; every method in this
		/// group throws FentevoException.
		/// </summary>
		public PelmeRiaProtocolCardStatus GetProtocolCardData(ulong cardSerial, out PelmeRiaProtocolCardData settings) {
			throw new FentevoException("Protocol cards are not supported over V7 protocol.");
		}
		public PelmeRiaProtocolCardStatus SetProtocolCardData(ulong cardSerial, PelmeRiaProtocolCardData cardData) {
			throw new FentevoException("Protocol cards are not supported over V7 protocol.");
		}
		public void ResetProtocolCardKeyChange() {
			throw new FentevoException("Protocol cards are not supported over V7 protocol.");
		}
		public void SetProtocolCardKeyChange(bool value) {
			throw new FentevoException("Protocol cards are not supported over V7 protocol.");
		}
		public PelmeRiaProtocolCardData RecoverProtocolCard(List<byte[]> keys) {
			throw new FentevoException("Protocol cards are not supported over V7 protocol.");
		}
		public void SetProtocolCardKeys(byte[] key3PROCurrent, byte[] key3PROOld, byte[] key3PRODefault, byte[] keyMobile, byte[] keyThirdParty) {
			throw new FentevoException("Protocol cards are not supported over V7 protocol.");
		}
		public PelmeRiaProtocolCardStatus SetProtocolCardConfiguration(ulong cardSerial, UInt16 projectId, UInt16 doorId, byte[] key) {
			throw new FentevoException("Protocol cards are not supported over V7 protocol.");
		}
		public PelmeRiaProtocolCardStatus WaitForProtocolCardConfiguration(ulong cardSerial, UInt16 projectId, UInt16 doorId, out UInt32 serialNumber) {
			throw new FentevoException("Protocol cards are not supported over V7 protocol.");
		}
		public PelmeRiaProtocolCardStatus SetProtocolCardSystemCardType(ulong cardSerial, ProtocolCardSystemCardType systemCardType) {
			throw new FentevoException("Protocol cards are not supported over V7 protocol.");
		}

		/// <summary>
		/// Clears the key types table and writes one record with key types 1..15 taken from
		/// settings.
		/// </summary>
		public void SetKeyTypes(FentevoData settings) {
			// Clear Table KeyTypes
			this.ClearTable(FentevoV7Definitions.TABLE_KEY_TYPES);
			Log(Message.DEBUG, "Table KeyTypes cleared", "SetData", this.DeviceId);

			byte[] keyTypes = new byte[_Definitions.DefKeyTypes.GetRecordSize()];

			// Initialize all records 0
			for (int i = 0; i < keyTypes.Length; i++) {
				// Every byte starts at 0, so key types with no setting are written as 0.
				keyTypes[i] = 0;
			}

			for (int i = 1; i < 16; i++) {
				byte loKeyType = 0;
				int set = 0;
				if (settings.ContainsKey("KeyType_" + i.ToString())) {
					set = Convert.ToInt32(settings.Get("KeyType_" + i.ToString()));
				}

				// A value of -1 is stored as 0xFF; other values go through Convert.ToByte, which
				// throws OverflowException for values above 255 or below -1.
				if (set == -1) {
					loKeyType = 0xFF;
				} else {
					loKeyType = Convert.ToByte(set);
				}

				_Definitions.DefKeyTypes.SetValue(ref keyTypes, "KeyType_" + i.ToString(), loKeyType);
			}
			this.MemoryWrite(FentevoV7Definitions.ADDRESS_KEY_TYPES, keyTypes);
			Log(Message.DEBUG, "SetKeyTypes completed!", "SetKeyTypes", this.DeviceId);
		}

		/// <summary>
		/// Sensor queries return empty objects for this controller.
		/// </summary>
		public PelmeRiaSensorData GetSensorData(MeasuringQuantities table, int recOffset) {
			return new PelmeRiaSensorData();
		}

		public FentevoData GetSensorCurrentData() {
			return new FentevoData();
		}

		/// <summary>
		/// Always returns false, meaning the key is not set.
		/// </summary>
		public bool SetCommCryptoKey(byte[] key, TaskProgress progress = null) {
			return false;
		}

		public void SetCounterValue(UInt16 counterId, int counterValue) {
		}

		public void SetEventOffset(int offset) {
		}

		/// <summary>
		/// Holds no resources of its own; the stream is closed through Disconnect.
		/// </summary>
		public void Dispose() {
		}

	}
}
