/*
 * Lets the user pick an SSL certificate from the local machine's personal store, an HTTP or HTTPS
 * scheme and an HTTP protocol version, then writes that choice into the Kestrel endpoints of the
 * appsettings.json file next to the executable. On load it asks netsh which certificate hashes are
 * bound to Port, lists the certificates in the store, preselects the bound ones and reads the
 * current scheme and protocol version through CodeksConfigManager. On save, HTTP replaces the
 * HTTPS endpoint with a plain one, while HTTPS removes any netsh binding on the port, binds the
 * chosen thumbprint and writes a certificate-store endpoint. The static netsh helpers run the
 * command synchronously and judge the result by matching text in its standard output. Port must be
 * set before the form is shown, because Load and Save both use it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Jantar.Application.Managers;
using Jantar.JantarLibEX.Miscellaneous;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jantar.Web.Shared;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;

namespace CodeksServiceManager
{
	public partial class frmCertificates : Form
	{
		/// <summary>
		/// Set only while saving over HTTPS, from the hidden thumbprint column of the selected row.
		/// </summary>
		private string thumbprint;
		/// <summary>
		/// Resolved once against the application's base directory, so the file is read and
		/// overwritten beside the running executable, whatever the current working directory is.
		/// </summary>
		private static string appSettingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
		CertificateUsage certificateUsage;

		/// <summary>
		/// Hidden from designer serialization because the caller supplies it at runtime; it is the
		/// port used in every netsh ipport argument and in the endpoint URLs.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int Port { get; set; }
		public frmCertificates(CertificateUsage certificateUsage)
		{
			InitializeComponent();
			this.certificateUsage = certificateUsage;
			// For EVem the scheme selector is hidden and disabled, leaving only the certificate
			// list and the protocol version visible.
			switch (certificateUsage)
			{
				case CertificateUsage.CodeksService:
					this.Text = Text + " - Codeks service";
					break;
				case CertificateUsage.EVem:
					lblProtocolMode.Visible = false;
					comboBoxProtocol.Enabled = false; 
					comboBoxProtocol.Visible = false;
					this.Text = Text + " - EVem";
					break;
			}
		}

		/// <summary>
		/// Occurs before the form is shown for the first time.
		/// Obtains from the personal store of the local machine and adds to the List View all available certificates.
		/// Checks and if there is a certificate assigned for the port then selects it in the List View.
		/// </summary>
		private void frmCertificates_Load(object sender, EventArgs e)
		{
			//get certificates binded to port
			List<string> certificateHashes = GetBindedCertificateHashes(this.Port, out string result);

			//list certificates and select the one binded to port
			X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			// Read-only access is enough because the form only lists certificates; bindings go
			// through netsh instead of the store.
			store.Open(OpenFlags.ReadOnly);
			foreach (X509Certificate2 cert in store.Certificates)
			{
				// The first column gets a prefix when the certificate has no private key, so such
				// entries can still be seen but stand out.
				var item = new ListViewItem((cert.HasPrivateKey ? "" : "Private key missing - ") + cert.GetNameInfo(X509NameType.SimpleName, false));
				item.SubItems.Add(cert.GetNameInfo(X509NameType.SimpleName, true));
				// Keeps only the first 12 characters of the expiration string, which the narrow
				// date column shows.
				item.SubItems.Add(cert.GetExpirationDateString().Substring(0, 12));
				// SubItems[3] holds the thumbprint, shown in a zero-width column; Save reads it
				// back by that index. The serial number added next has no column header.
				item.SubItems.Add(cert.Thumbprint);
				item.SubItems.Add(cert.SerialNumber);
				lvCertificateList.Items.Add(item);
				// The store thumbprint is lowercased before being looked up among the hashes
				// parsed from netsh output.
				if (certificateHashes.Contains(cert.Thumbprint.ToLower()))
				{
					item.Selected = true;
				}
			}
			store.Close();

			//settingsUrl
			string endpointConfigUrl = CodeksConfigManager.GetEndpointConfigUrl();
			if (!string.IsNullOrEmpty(endpointConfigUrl))
			{
				try
				{
					var parsed = new Uri(endpointConfigUrl);
					// The scheme is uppercased to match the items "HTTP" and "HTTPS"; an unknown
					// scheme gives IndexOf -1, which leaves nothing selected.
					comboBoxProtocol.SelectedIndex = comboBoxProtocol.Items.IndexOf(parsed.Scheme.ToUpper());
				}
				catch (UriFormatException ex)
				{
					MessageBox.Show($"Invalid URL format in configuration: {endpointConfigUrl}\n{ex.Message}",
									"Error",
									MessageBoxButtons.OK,
									MessageBoxIcon.Error);
					comboBoxProtocol.SelectedIndex = -1;
				}
			}
			else
			{
				MessageBox.Show("Failed to retrieve the client URL from configuration.",
								"Error",
								MessageBoxButtons.OK,
								MessageBoxIcon.Error);
				comboBoxProtocol.SelectedIndex = -1;
			}
			//protocol
			comboBoxProtocolVersion.SelectedIndex = ProtocolVersionStringToIndex(CodeksConfigManager.GetEndpointConfigHttpProtocols());
		}

		/// <summary>
		/// Occurs when the button "Save" is clicked.
		/// Saves the endpoint configuration and, for HTTPS, binds the selected certificate to the port.
		/// Closes the form when the configuration was saved.
		/// </summary>
		private void bSave_Click(object sender, EventArgs e)
		{
			if (SaveCertificateCodeksService())
			{
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		/// <summary>
		/// Occurs when the button "Cancel" is clicked.
		/// Closes the form without affecting anything.
		/// </summary>
		private void bCancel_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Maps a HttpProtocols member name to its position in comboBoxProtocolVersion, whose items
		/// are in the same order; empty or unknown text falls back to 0, "Default". For example
		/// "Http2" gives 4, the "HTTP/2" item.
		/// </summary>
		int ProtocolVersionStringToIndex(string value)
		{
			switch (value)
			{
				case nameof(HttpProtocols.Http1):
					return 1;
				case nameof(HttpProtocols.Http1AndHttp2):
					return 2;
				case nameof(HttpProtocols.Http1AndHttp2AndHttp3):
					return 3;
				case nameof(HttpProtocols.Http2):
					return 4;
				case nameof(HttpProtocols.Http3):
					return 5;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Inverse of ProtocolVersionStringToIndex; index 0 gives an empty string, but callers only
		/// use this for indices above 0, so "Default" leaves the Protocols key out.
		/// </summary>
		string ProtocolVersionIndexToString(int idx)
		{
			switch (idx)
			{
				case 1:
					return nameof(HttpProtocols.Http1);
				case 2:
					return nameof(HttpProtocols.Http1AndHttp2);
				case 3:
					return nameof(HttpProtocols.Http1AndHttp2AndHttp3);
				case 4:
					return nameof(HttpProtocols.Http2);
				case 5:
					return nameof(HttpProtocols.Http3);
				case 0:
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Rewrites Kestrel:Endpoints in appsettings.json for the chosen scheme and returns true
		/// only once the file has been written; every early return leaves the file untouched.
		/// </summary>
		bool SaveCertificateCodeksService()
		{
			if (!File.Exists(appSettingsPath))
			{
				MessageBox.Show("appsettings.json not found!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}

			string selectedProtocol = comboBoxProtocol.SelectedItem.ToString().ToLower();   // "http" or "https"
			string subjectName = string.Empty;

			JObject appSettings;
			using (StreamReader reader = new StreamReader(appSettingsPath))
			{
				string json = reader.ReadToEnd();
				appSettings = JObject.Parse(json);
			}

			// Both casts assume appsettings.json already has a Kestrel object containing an
			// Endpoints object.
			JObject kestrel = (JObject)appSettings["Kestrel"];
			JObject endpoints = (JObject)kestrel["Endpoints"];

			if (selectedProtocol == "http")
			{
				endpoints.Remove("HttpsInlineCertStore");
				// A new object replaces any earlier Http endpoint, so an old Protocols value is
				// dropped unless a version above Default is chosen again.
				endpoints["Http"] = new JObject
				{
					["Url"] = $"http://0.0.0.0:{this.Port}/",
				};
				if (comboBoxProtocolVersion.SelectedIndex > 0)
				{
					endpoints["Http"]["Protocols"] = ProtocolVersionIndexToString(comboBoxProtocolVersion.SelectedIndex);
				}

			}
			else if (selectedProtocol == "https")
			{
				//NOTE: This operation must run in administrator
				if (lvCertificateList.SelectedItems.Count == 0)
				{
					MessageBox.Show("HTTPS is not possible without a certificate!");
					//revert
					comboBoxProtocol.SelectedIndex = comboBoxProtocol.Items.IndexOf("HTTP");
					return false;
				}
				// The subject is taken from the row's displayed text, which is the certificate's
				// simple name.
				subjectName = lvCertificateList.SelectedItems[0].Text;// Currently selected certificate item in listview
				//check if HostName contains *, if so ask for subdomain and remove *
				string hostName = subjectName;
				if (subjectName.Contains("*"))
				{
					// For a wildcard subject the asterisk is stripped and the user is asked for a
					// concrete host name; for example "*.example.com" is offered as
					// ".example.com". Cancelling aborts before any netsh call.
					using (frmSubdomainInput frm = new frmSubdomainInput(hostName.Replace("*", "")))
					{
						if (frm.ShowDialog() != DialogResult.OK)
						{
							return false;
						}
						hostName = frm.NewHostName;
					}
				}
				//unbind certificates on port
				bool certificateWasChanged = false;
				// An existing binding is deleted first because netsh will not add a second binding
				// on the same ipport; the message says "changed" only if that delete reported
				// success.
				if (GetBindedCertificateHashes(Port, out string getCertificateResult).Count > 0)
				{
					certificateWasChanged = UnbindFromPort(Port, out string unbindResult);
				}

				//bind selected certificate
				thumbprint = lvCertificateList.SelectedItems[0].SubItems[3].Text;
				bool successSSLBindToApp = BindToPort(Port, thumbprint, out string result);

				if (successSSLBindToApp)
				{
					string changed = certificateWasChanged ? "changed" : "added";
					MessageBox.Show("SSL Certificate successfully " + changed);
				}
				else
				{
					if (result.Contains("Cannot create a file when that file already exists"))
					{
						MessageBox.Show("Certificate already binded to port!");
					}
					else
					{
						MessageBox.Show(result, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}

				// The endpoint is written even when the netsh bind failed. Store "My" and
				// "LocalMachine" match the store listed in Load, so Kestrel looks the certificate
				// up by the same subject there.
				endpoints["HttpsInlineCertStore"] = new JObject
				{
					["Url"] = $"https://{hostName}:{Port}/",
					["Certificate"] = new JObject
					{
						["Subject"] = subjectName,
						["Store"] = "My",
						["Location"] = "LocalMachine",
						["AllowInvalid"] = false
					}
				};
				if (comboBoxProtocolVersion.SelectedIndex > 0)
				{
					endpoints["HttpsInlineCertStore"]["Protocols"] = ProtocolVersionIndexToString(comboBoxProtocolVersion.SelectedIndex);
				}
				// The plain endpoint is removed so only the HTTPS endpoint stays configured on the
				// port.
				endpoints.Remove("Http");
			}

			// StreamWriter truncates and overwrites the whole file with the re-serialized,
			// indented JSON.
			using (StreamWriter writer = new StreamWriter(appSettingsPath))
			{
				string updatedJson = appSettings.ToString(Formatting.Indented);
				writer.Write(updatedJson);
			}

			MessageBox.Show($"Configuration saved successfully with {selectedProtocol.ToUpper()}!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return true;
		}

		/// <summary>
		/// Assigning certificate to a port
		/// </summary>
		/// <param name="port">Port</param>
		/// <param name="thumbprint">Thumbprint of certificate</param>
		/// <param name="commandResult">Out Command Result in output</param>
		/// <returns></returns>
		public static bool BindToPort(int port, string thumbprint, out string commandResult)
		{
			//application id, so that the certificate is always bound to the same application
			string appId = string.Empty;
			// The app id comes from an AssemblyMetadata attribute keyed "CodeksGuid", wrapped in
			// braces; if several match, the last one wins.
			Assembly assembly = Assembly.GetExecutingAssembly();
			IEnumerable<AssemblyMetadataAttribute> customAttributes = assembly.GetCustomAttributes<AssemblyMetadataAttribute>();
			foreach (AssemblyMetadataAttribute customAttribute in customAttributes)
			{
				if (customAttribute.Key == "CodeksGuid")
				{
					appId = "{" + customAttribute.Value + "}";
				}
			}

			// The error is only reported; the command still runs with an empty appid.
			if (string.IsNullOrEmpty(appId))
			{
				MessageBox.Show("Could not retrieve Codeks application GUID!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// Removes every character outside the 0–127 range, such as invisible marks that can
			// come along when a thumbprint is copied as text.
			thumbprint = Regex.Replace(thumbprint, @"[^\u0000-\u007F]", string.Empty);
			appId = Regex.Replace(appId, @"[^\u0000-\u007F]", string.Empty);
			ProcessStartInfo startInfo = new ProcessStartInfo("netsh");
			startInfo.RedirectStandardOutput = true;
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.Arguments = "http add sslcert ipport=0.0.0.0:" + port.ToString() + " certhash=" + thumbprint + " appid=" + appId;
			Process process = Process.Start(startInfo);
			commandResult = "";
			// Standard output is read to its end before WaitForExit, which avoids the wait
			// blocking on a full output pipe; lines keep their newline here.
			while (!process.StandardOutput.EndOfStream)
			{
				commandResult += process.StandardOutput.ReadLine() + "\n";
			}
			process.WaitForExit();
			process.Dispose();

			// Success is decided only by this text in netsh's output, not by the exit code.
			return commandResult.Contains("SSL Certificate successfully added");//return true on success
		}

		/// <summary>
		/// Unassigning certificate from the port
		/// </summary>
		/// <param name="port">Port</param>
		/// <param name="commandResult">Out Command Result in output</param>
		/// <returns></returns>
		public static bool UnbindFromPort(int port, out string commandResult)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("netsh");
			startInfo.RedirectStandardOutput = true;
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.Arguments = "http delete sslcert ipport=0.0.0.0:" + port.ToString();

			Process process = Process.Start(startInfo);
			commandResult = "";
			while (!process.StandardOutput.EndOfStream)
			{
				// Lines are joined without separators, so the returned text is one run of output.
				commandResult += process.StandardOutput.ReadLine();
			}
			process.WaitForExit();
			process.Dispose();

			// Returns false when nothing was bound or the delete failed, distinguished only by the
			// output text.
			return commandResult.Contains("SSL Certificate successfully deleted");
		}

		/// <summary>
		/// Get certificates assigned to the port.
		/// </summary>
		/// <param name="port">Port number</param>
		/// <param name="commandResult">Result of operation</param>
		/// <returns>Returns a list of assigned certificate thumbprints</returns>
		public static List<string> GetBindedCertificateHashes(int port, out string commandResult)
		{
			List<string> certificateHashes = new List<string>();

			ProcessStartInfo startInfo = new ProcessStartInfo("netsh");
			startInfo.RedirectStandardOutput = true;
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.Arguments = "http show sslcert ipport=0.0.0.0:" + port.ToString();

			Process process = Process.Start(startInfo);
			commandResult = "";
			while (!process.StandardOutput.EndOfStream)
			{
				var line = process.StandardOutput.ReadLine();
				// A line such as "Certificate Hash : ab12..." is split on the first colon and the
				// trimmed right part kept; no match gives an empty list.
				if (line.Contains("Certificate Hash"))
				{
					certificateHashes.Add(line.Split(':')[1].Trim());
				}
				commandResult += line;
			}
			process.WaitForExit();
			process.Dispose();
			return certificateHashes;
		}
	}
}
