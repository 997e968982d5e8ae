/*
 * Reads and writes a controller's WiFi data and reads the status records of its smart house slave
 * devices, all through the memory-read and key-write helpers of the rest of the partial class.
 * GetWiFiAccessPoints depends on connectedControllerCommercialName, which GetApplicationSettings
 * fills in, so it returns an empty list until the settings have been read. UpdateWiFiSettings
 * packs the SSID and password into one buffer and writes it with a single key write.
 * GetSmartHouseStatuses reads the slave-device table in one block and walks its records until an
 * end condition is met. Dispose only logs.
 */
using Fentevo.ISADemoApplication;
using Fentevo.Models;
using Fentevo.FentevoLib.Logger;
using Fentevo.SDK;
using Fentevo.SDK.V9;
using Fentevo.SDK.V9.Tables;
using PelmeRia.Definitions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelmeRia.Controllers.V9;


public partial class FentevoV9Controller : FentevoControllerBase, IFentevoController, IDisposable
{
    /// <summary>
    /// Static, so one logger is shared by every controller instance.
    /// </summary>
    private static IMessageLog Logger = MessageLogFactory.GetMessageLogger(typeof(FentevoV9Controller), "");
    static byte STRUCT_TYPE_NORMAL = 0;
    static byte STRUCT_TYPE_KEY_MANAGER = 1;
    static byte STRUCT_TYPE_IO_MODULE = 2;

    /// <summary>
    /// Reads local table entries 34 and 35, each up to MAX_PAYLOAD_SIZE bytes, and joins them into
    /// one buffer. The combined text is split into CRLF-separated lines, and only lines that
    /// AccessPoint.TryParse accepts are kept. If either read returns null, the result is an empty
    /// list.
    /// </summary>
    public List<AccessPoint> GetWiFiAccessPoints()
    {
        var result = new List<AccessPoint>();
        // When the commercial name is still null, the null-conditional makes the comparison true,
        // so the method returns an empty list without any device I/O.
        if (connectedControllerCommercialName?.HasWiFi != true) return result;
        // 512 bytes holds two reads of MAX_PAYLOAD_SIZE (256). Any bytes that are not filled stay
        // zero and are still decoded with the rest.
        var buffer = new byte[512];
        var bufferLow = MemoryPacketRead(SDKV9Table.LocalTables, 34, MAX_PAYLOAD_SIZE);
        if (bufferLow == null)
        {
            Log(Message.DEBUG,"WiFi AccessPoints unavailable, bufferLow is null", "GetWiFiMacAddress", DeviceId);
            return new List<AccessPoint>();
        }
        var bufferHigh = MemoryPacketRead(SDKV9Table.LocalTables, 35, MAX_PAYLOAD_SIZE);
        if (bufferHigh == null)
        {
            Log(Message.DEBUG, "WiFi AccessPoints unavailable, bufferHigh is null", "GetWiFiMacAddress", DeviceId);
            return new List<AccessPoint>();
        }
        Array.Copy(bufferLow, 0, buffer, 0, bufferLow.Length);
        Array.Copy(bufferHigh, 0, buffer, bufferLow.Length, bufferHigh.Length);
        var text = Encoding.UTF8.GetString(buffer);
        AccessPoint accessPoint = default;
        foreach (var line in text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            if(AccessPoint.TryParse(line,out accessPoint))
            result.Add(accessPoint);
        // Removes duplicate SSIDs and keeps the first line seen for each. For example, lines for
        // "A", "B" and then "A" again produce [A, B].
        return result.GroupBy(ap => ap.SSID).Select(ap=>ap.First()).ToList();
    }

    /// <summary>
    /// An empty settings collection returns silently. Otherwise both WifiSSID and WifiPassword must
    /// be present and non-empty, or a FentevoException is thrown before anything is written.
    /// </summary>
    public void UpdateWiFiSettings(FentevoData settings)
    {
        
        if (settings.Count == 0) return;
        Log(Message.DEBUG,"UpdateWiFiSettings In ", "UpdateWiFiSettings", DeviceId);
        
        if (!settings.TryGetValue("WifiSSID", out string ssid) || string.IsNullOrEmpty(ssid))
        {
            throw new FentevoException("WiFi SSID is missing!");
        }
        if (!settings.TryGetValue("WifiPassword", out string password) || string.IsNullOrEmpty(password ))
        {
            throw new FentevoException("WiFi password is missing!.");
        }
        // Addresses and field lengths come from the key table definitions, so the size limits
        // follow the device layout.
        var addrSSID = _Definitions.DefKeys.GetAddressOf("WifiSSID");
        var lengthSSID = _Definitions.DefKeys.GetLengthOf("WifiSSID");
        var ssidBytes = Encoding.UTF8.GetBytes(ssid);

        var addrWiFiPassword = _Definitions.DefKeys.GetAddressOf("WifiPassword");
        var lengthWiFiPassword = _Definitions.DefKeys.GetLengthOf("WifiPassword");
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        // The limit applies to the UTF-8 byte count, not the character count. A character such as
        // 'é' takes two bytes.
        if (ssidBytes.Length > lengthSSID)
        {
            throw new FentevoException("WiFi SSID is too long!");
        }
        if (passwordBytes.Length > lengthWiFiPassword)
        {
            throw new FentevoException("WiFi password is too long!");
        }

        // The buffer is laid out as the SSID field followed by the password field at offset
        // lengthSSID, and it is written starting at the SSID address. For example, with lengthSSID
        // 32 and SSID "home", bytes 4 to 31 stay zero and the password starts at byte 32.
        byte[] wifiSettings = new byte[lengthSSID + lengthWiFiPassword];
        Buffer.BlockCopy(ssidBytes, 0, wifiSettings, 0, ssidBytes.Length);
        Buffer.BlockCopy(passwordBytes, 0, wifiSettings, lengthSSID, passwordBytes.Length);
        WriteKeys(addrSSID, wifiSettings);
        Log(Message.DEBUG,"UpdateWiFiSettings completed!", "UpdateWiFiSettings",DeviceId);
    }
    /// <summary>
    /// Reads MAX_SLAVE_DEVICES records in one MemoryRead from the table's initial offset in the
    /// local tables, then steps through them with NextRecord. ControllerId and CommunicationLineId
    /// are always reported as 0.
    /// </summary>
    public List<SmartHouseDeviceStatus> GetSmartHouseStatuses()
    {
      Log(Message.DEBUG,"IN", "GetSmartHouseStatuses", DeviceId);
      var smartHouseDeviceStatuses = new List<SmartHouseDeviceStatus>();
      var tblDynamicSmartHouseData = new TblDynamicSmartHouseData();
      int dataLength = tblDynamicSmartHouseData.GetRecordSize() * TblDynamicSmartHouseData.MAX_SLAVE_DEVICES;
      var bufferLow = MemoryRead(SDKV9Table.LocalTables, tblDynamicSmartHouseData.GetInitialTableOffset(), dataLength);
      tblDynamicSmartHouseData.LoadData(bufferLow, 0);

      int previousTableRecordAddress = 0;
      // The loop stops when the address is 0 or above 255. It also stops when a record repeats the
      // previous address and its Routine is 0, which ends the walk on repeated trailing records.
      while (tblDynamicSmartHouseData.Address > 0 && tblDynamicSmartHouseData.Address <= 255 && (tblDynamicSmartHouseData.Address != previousTableRecordAddress || tblDynamicSmartHouseData.Routine > 0))
      {
          // The temperature is stored in tenths of a degree: a raw 215 becomes 21.5. Light is
          // divided by 10 the same way but is not rounded.
          var temperatureMeasured = Math.Round(tblDynamicSmartHouseData.TempMeasured / 10.0, 1);
          var lightMeasured = tblDynamicSmartHouseData.LightMeasured / 10.0;
          
          var humidity = Math.Round((double)tblDynamicSmartHouseData.Humidity, 1);
          var smartHouseDeviceStatus = new SmartHouseDeviceStatus
          {
              StatusesReadSuccessful = true,
              ControllerId = 0,
              CommunicationLineId = 0,
              ControllerAddress = tblDynamicSmartHouseData.Address,
              ControllerType = tblDynamicSmartHouseData.CtrType,
              IsDeviceActive = tblDynamicSmartHouseData.Flags_CommActive,
              AlarmArmed = tblDynamicSmartHouseData.AlarmStatus_Armed,
              FireAlarmArmed = tblDynamicSmartHouseData.FireAlarmStatus_Armed,
              Inputs = tblDynamicSmartHouseData.Inputs,
              Input1Active = tblDynamicSmartHouseData.Input_1,
              Input2Active = tblDynamicSmartHouseData.Input_2,
              Input3Active = tblDynamicSmartHouseData.Input_3,
              Input4Active = tblDynamicSmartHouseData.Input_4,
              Input5Active = tblDynamicSmartHouseData.Input_5,
              Input6Active = tblDynamicSmartHouseData.Input_6,
              Input7Active = tblDynamicSmartHouseData.Input_7,
              Input8Active = tblDynamicSmartHouseData.Input_8,
              Input9Active = tblDynamicSmartHouseData.Input_9,
              Input10Active = tblDynamicSmartHouseData.Input_10,
              Input11Active = tblDynamicSmartHouseData.Input_11,
              Input12Active = tblDynamicSmartHouseData.Input_12,
              Input13Active = tblDynamicSmartHouseData.Input_13,
              Input14Active = tblDynamicSmartHouseData.Input_14,
              Input15Active = tblDynamicSmartHouseData.Input_15,
              Input16Active = tblDynamicSmartHouseData.Input_16,
              Outputs = tblDynamicSmartHouseData.Outputs,
              Output1Active = tblDynamicSmartHouseData.Output_1,
              Output2Active = tblDynamicSmartHouseData.Output_2,
              Output3Active = tblDynamicSmartHouseData.Output_3,
              Output4Active = tblDynamicSmartHouseData.Output_4,
              Output5Active = tblDynamicSmartHouseData.Output_5,
              Output6Active = tblDynamicSmartHouseData.Output_6,
              Output7Active = tblDynamicSmartHouseData.Output_7,
              Output8Active = tblDynamicSmartHouseData.Output_8,
              Output9Active = tblDynamicSmartHouseData.Output_9,
              Output10Active = tblDynamicSmartHouseData.Output_10,
              Output11Active = tblDynamicSmartHouseData.Output_11,
              Output12Active = tblDynamicSmartHouseData.Output_12,
              Output13Active = tblDynamicSmartHouseData.Output_13,
              Output14Active = tblDynamicSmartHouseData.Output_14,
              Output15Active = tblDynamicSmartHouseData.Output_15,
              Output16Active = tblDynamicSmartHouseData.Output_16,
              TemperatureMeasured = temperatureMeasured,
              Humidity = humidity,
              AlarmActive = false,
              FireActive = false,
              ThermostatActive = tblDynamicSmartHouseData.Flags_ThermostatActive,
              PartyMode = tblDynamicSmartHouseData.Flags_PartyMode,
              PartyTimeLeft = (int)tblDynamicSmartHouseData.PartyTimeLeft,
              TemperatureSet = tblDynamicSmartHouseData.TempTemperatureSet,
              AlarmStatusTriggeredInput = tblDynamicSmartHouseData.AlarmStatus_TriggeredInput,
              FireAlarmStatusTriggeredInput = tblDynamicSmartHouseData.FireAlarmStatus_TriggeredInput,
              ActiveRoutine = tblDynamicSmartHouseData.Routine,
              PowerLoad = tblDynamicSmartHouseData.PowerLoad,
              LightMeasured = lightMeasured,
              LevelMeasured = tblDynamicSmartHouseData.LevelMeasured
          };
          
        // AlarmActive and FireActive start as false in the initializer and are set to true only
        // when the corresponding triggered flag is set.
        if(tblDynamicSmartHouseData.AlarmStatus_Triggered == true)
        {
            smartHouseDeviceStatus.AlarmActive = true;
        }
        if(tblDynamicSmartHouseData.FireAlarmStatus_Triggered == true)
        {
            smartHouseDeviceStatus.FireActive = true;
        }
        smartHouseDeviceStatuses.Add(smartHouseDeviceStatus);
            // The address is remembered for the repetition check in the loop condition.
            previousTableRecordAddress = tblDynamicSmartHouseData.Address;
            tblDynamicSmartHouseData.NextRecord();
        }

      Log(Message.DEBUG, "Got statuses", "GetSmartHouseStatuses", DeviceId);
      return smartHouseDeviceStatuses;
    }
    /// <summary>
    /// Only logs. The communication line is closed by Disconnect, not here.
    /// </summary>
    public void Dispose()
    {
        Log(Message.DEBUG, "IN ", "Dispose", DeviceId);
    }
}
