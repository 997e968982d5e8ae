using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Jantar.Application.Managers
{
	/// <summary>
	/// Reads the Kestrel endpoint of appsettings.json beside the program: HttpsInlineCertStore, else Http.
	/// </summary>
	public static class CodeksConfigManager
	{
		private static string appSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

		/// <summary>
		/// Returns the Url of the configured endpoint, empty when there is none.
		/// </summary>
		public static string GetEndpointConfigUrl()
		{
			return GetEndpointConfigValue("Url");
		}

		/// <summary>
		/// Returns the Protocols of the configured endpoint, empty when there are none.
		/// </summary>
		public static string GetEndpointConfigHttpProtocols()
		{
			return GetEndpointConfigValue("Protocols");
		}

		static string GetEndpointConfigValue(string name)
		{
			try
			{
				JToken endpoints = JObject.Parse(File.ReadAllText(appSettingsPath)).SelectToken("Kestrel.Endpoints");
				JToken endpoint = endpoints?["HttpsInlineCertStore"] ?? endpoints?["Http"];
				return (string)endpoint?[name] ?? string.Empty;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}
	}
}
