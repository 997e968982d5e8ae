namespace Fentevo.ISADemoApplication
{
    /// <summary>
    /// A WiFi network found by the device's scan. The scan text has one network a line
    /// ("\r\n"), fields separated by ';' with the SSID first, e.g. "Office;-61;6;WPA2".
    /// </summary>
    public struct AccessPoint
    {
        public string SSID { get; set; }

        /// <summary>Reads one scan line; false for a line without an SSID (e.g. the zero padding after the last line).</summary>
        public static bool TryParse(string line, out AccessPoint accessPoint)
        {
            string ssid = line.Split(';')[0].Trim('\0', ' ', '\t');
            accessPoint = new AccessPoint { SSID = ssid };
            return ssid.Length > 0;
        }
    }
}
