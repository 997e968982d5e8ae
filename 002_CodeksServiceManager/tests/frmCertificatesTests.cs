/*
 * Tests drive frmCertificates only through its named controls and then check three results: the
 * message box texts collected in order, the Kestrel.Endpoints written to appsettings.json, and the
 * bindings reported by the netsh methods. xUnit builds a fresh instance per test, so each test
 * gets its own NETSH_SSLCERT_DB temp file and starts from a plain Http endpoint; Dispose deletes
 * both files. The two certificates come from the shared class fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Jantar.JantarLibEX.Miscellaneous;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CodeksServiceManager.Tests
{
	/// <summary>
	/// The dialog's jobs, run as the example runs it: shown under X, netsh from stubs/ on PATH,
	/// message boxes and the subdomain dialog answered by the test.
	/// </summary>
	public class frmCertificatesTests : IClassFixture<CertificatesFixture>, IDisposable
	{
		const int Port = 5443;
		/// <summary>
		/// Built the same way as the path CodeksConfigManager reads, so the dialog sees exactly
		/// what these tests write.
		/// </summary>
		static readonly string appSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
		readonly CertificatesFixture certificates;
		readonly string netshState = Path.GetTempFileName();
		/// <summary>
		/// Filled by ShowDialog's timer, one entry per message box, in the order they appeared.
		/// </summary>
		readonly List<string> messages = new List<string>();

		public frmCertificatesTests(CertificatesFixture certificates)
		{
			this.certificates = certificates;
			Environment.SetEnvironmentVariable("NETSH_SSLCERT_DB", netshState);
			// Baseline config: only an Http endpoint with no Protocols, which later tests compare
			// against to prove nothing was written.
			WriteEndpoints(new JObject { ["Http"] = new JObject { ["Url"] = $"http://0.0.0.0:{Port}/" } });
		}

		public void Dispose()
		{
			File.Delete(netshState);
			File.Delete(appSettingsPath);
		}

		[Fact]
		public void OpenForServiceListsStoreAndSelectsBoundCertificate()
		{
			WriteEndpoints(new JObject { ["HttpsInlineCertStore"] = new JObject { ["Url"] = $"https://os002.test.local:{Port}/", ["Protocols"] = "Http1AndHttp2" } });
			// Bound before the dialog opens, so it has to find and select this certificate on its
			// own.
			frmCertificates.BindToPort(Port, certificates.Plain.Thumbprint, out _);

			ShowDialog(CertificateUsage.CodeksService, form =>
			{
				// Single requires exactly one row with the thumbprint in column 3; columns 0 and 1
				// both show the CN.
				ListViewItem item = Find<ListView>(form, "lvCertificateList").Items.Cast<ListViewItem>().Single(x => x.SubItems[3].Text == certificates.Plain.Thumbprint);
				Assert.Equal(new[] { "os002.test.local", "os002.test.local" }, new[] { item.Text, item.SubItems[1].Text });
				// With this argument order the column text is the expected prefix, so
				// NotAfter.ToString() must begin with it.
				Assert.StartsWith(item.SubItems[2].Text, certificates.Plain.NotAfter.ToString());
				Assert.True(item.Selected);
				Assert.Equal("HTTPS", Find<ComboBox>(form, "comboBoxProtocol").Text);
				// From these tests the version list maps index 0 to no Protocols key, 2 to
				// Http1AndHttp2, 3 to Http1AndHttp2AndHttp3 and 4 to Http2.
				Assert.Equal(2, Find<ComboBox>(form, "comboBoxProtocolVersion").SelectedIndex);
			});
		}

		[Fact]
		public void OpenForEVemHidesProtocolMode()
		{
			ShowDialog(CertificateUsage.EVem, form =>
			{
				Assert.EndsWith(" - EVem", form.Text);
				Assert.False(Find<Label>(form, "lblProtocolMode").Visible);
				Assert.False(Find<ComboBox>(form, "comboBoxProtocol").Visible);
				Assert.Equal("Default", Find<ComboBox>(form, "comboBoxProtocolVersion").Text);
			});
		}

		[Fact]
		public void SaveHttpWritesHttpEndpoint()
		{
			// Starting from HTTPS means saving HTTP must replace the whole HttpsInlineCertStore
			// entry.
			WriteEndpoints(new JObject { ["HttpsInlineCertStore"] = new JObject { ["Url"] = $"https://os002.test.local:{Port}/" } });

			Assert.Equal(DialogResult.OK, ShowDialog(CertificateUsage.CodeksService, form => Save(form, "HTTP", 4)));

			Assert.Equal("Configuration saved successfully with HTTP!", messages.Single());
			AssertEndpoints(new JObject { ["Http"] = new JObject { ["Url"] = $"http://0.0.0.0:{Port}/", ["Protocols"] = "Http2" } });
			ShowDialog(CertificateUsage.CodeksService, form =>
			{
				Assert.Equal("HTTP", Find<ComboBox>(form, "comboBoxProtocol").Text);
				Assert.Equal(4, Find<ComboBox>(form, "comboBoxProtocolVersion").SelectedIndex);
			});
		}

		[Fact]
		public void SaveHttpsRebindsSelectedCertificate()
		{
			// An existing binding to the wildcard forces the save to replace it, since a second
			// bind on the same port fails.
			frmCertificates.BindToPort(Port, certificates.Wildcard.Thumbprint, out _);

			Assert.Equal(DialogResult.OK, ShowDialog(CertificateUsage.CodeksService, form => Save(form, "HTTPS", 3, certificates.Plain.Thumbprint)));

			Assert.Equal(new[] { "SSL Certificate successfully changed", "Configuration saved successfully with HTTPS!" }, messages);
			// Hashes come back lowercase, hence ToLower.
			Assert.Equal(new[] { certificates.Plain.Thumbprint.ToLower() }, frmCertificates.GetBindedCertificateHashes(Port, out _));
			AssertEndpoints(HttpsEndpoint("os002.test.local", "os002.test.local", "Http1AndHttp2AndHttp3"));
			ShowDialog(CertificateUsage.CodeksService, form =>
			{
				Assert.Equal(certificates.Plain.Thumbprint, Find<ListView>(form, "lvCertificateList").SelectedItems.Cast<ListViewItem>().Single().SubItems[3].Text);
				Assert.Equal("HTTPS", Find<ComboBox>(form, "comboBoxProtocol").Text);
			});
		}

		[Fact]
		public void SaveHttpsWithWildcardAsksForSubdomain()
		{
			// With no subdomain the input dialog is cancelled, and nothing is saved, bound or
			// announced.
			ShowDialog(CertificateUsage.CodeksService, form => Save(form, "HTTPS", 0, certificates.Wildcard.Thumbprint));
			Assert.Empty(messages);
			AssertEndpoints(new JObject { ["Http"] = new JObject { ["Url"] = $"http://0.0.0.0:{Port}/" } });
			Assert.Empty(frmCertificates.GetBindedCertificateHashes(Port, out _));

			// Host is "api" plus ".os002.test.local"; the subject keeps the wildcard, and index 0
			// writes no Protocols.
			Assert.Equal(DialogResult.OK, ShowDialog(CertificateUsage.CodeksService, form => Save(form, "HTTPS", 0, certificates.Wildcard.Thumbprint), "api"));

			AssertEndpoints(HttpsEndpoint("api.os002.test.local", "*.os002.test.local", null));
		}

		[Fact]
		public void SaveHttpsWithoutCertificateFallsBackToHttp()
		{
			ShowDialog(CertificateUsage.CodeksService, form =>
			{
				// HTTPS with no certificate selected is refused and the protocol box is switched
				// back to HTTP inside the same dialog.
				Save(form, "HTTPS", 0);
				Assert.Equal("HTTP", Find<ComboBox>(form, "comboBoxProtocol").Text);
			});

			Assert.Equal("HTTPS is not possible without a certificate!", messages.Single());
			AssertEndpoints(new JObject { ["Http"] = new JObject { ["Url"] = $"http://0.0.0.0:{Port}/" } });
		}

		[Fact]
		public void SaveWithoutAppSettingsWritesNothing()
		{
			// Without the file both the read on opening and the save report a message, and the
			// file is not recreated.
			File.Delete(appSettingsPath);

			Assert.Equal(DialogResult.Cancel, ShowDialog(CertificateUsage.CodeksService, form => Find<Button>(form, "bSave").PerformClick()));

			Assert.Equal(new[] { "Failed to retrieve the client URL from configuration.", "appsettings.json not found!" }, messages);
			Assert.False(File.Exists(appSettingsPath));
		}

		[Fact]
		public void CancelWritesNothing()
		{
			string before = File.ReadAllText(appSettingsPath);

			Assert.Equal(DialogResult.Cancel, ShowDialog(CertificateUsage.CodeksService, form =>
			{
				// Changing a selection alone writes nothing; only Save does.
				Find<ComboBox>(form, "comboBoxProtocol").SelectedItem = "HTTPS";
				Find<Button>(form, "bCancel").PerformClick();
			}));

			Assert.Equal(before, File.ReadAllText(appSettingsPath));
			Assert.Empty(messages);
		}

		[Fact]
		public void NetshMethodsBindShowUnbind()
		{
			Assert.True(frmCertificates.BindToPort(Port, certificates.Plain.Thumbprint, out string result), result);
			Assert.Equal(new[] { certificates.Plain.Thumbprint.ToLower() }, frmCertificates.GetBindedCertificateHashes(Port, out result));
			// The second bind fails while the first binding exists, and its output carries the
			// error text checked next.
			Assert.False(frmCertificates.BindToPort(Port, certificates.Wildcard.Thumbprint, out result));
			Assert.Contains("Cannot create a file when that file already exists", result);
			Assert.True(frmCertificates.UnbindFromPort(Port, out result), result);
			// Unbinding an already free port reports failure.
			Assert.False(frmCertificates.UnbindFromPort(Port, out result));
			Assert.Empty(frmCertificates.GetBindedCertificateHashes(Port, out result));
		}

		/// <summary>
		/// Shows the dialog as the example does and runs the user's steps once it is shown, closing it after them if they left it open.
		/// Meanwhile message boxes are answered with OK (their texts go to messages), the subdomain dialog with subdomain, or Cancel when null.
		/// </summary>
		DialogResult ShowDialog(CertificateUsage usage, Action<frmCertificates> user, string subdomain = null)
		{
			// An exception from the user's steps is kept here and rethrown after ShowDialog
			// returns, keeping its original stack trace, so a failed Assert inside the dialog
			// fails the test.
			ExceptionDispatchInfo error = null;
			using (var form = new frmCertificates(usage) { Port = Port })
			using (var timer = new Timer { Interval = 50 })
			{
				// HashSet.Add returns false for a form already handled, so each form is answered
				// once even if it is still visible on the next tick 50 ms later.
				var answered = new HashSet<Form>();
				timer.Tick += (sender, e) =>
				{
					// ToList snapshots the forms first, as closing one changes
					// Application.OpenForms during the loop.
					foreach (Form open in Application.OpenForms.Cast<Form>().Where(x => x != form && x.Visible && answered.Add(x)).ToList())
					{
						if (open is frmSubdomainInput input)
						{
							Find<TextBox>(input, "tbSubdomain").Text = subdomain;
							(subdomain == null ? input.CancelButton : input.AcceptButton).PerformClick();
						}
						else
						{
							// Any other visible form is taken as a message box; its text is read
							// by reflection from the private instance field msgbox_text.
							messages.Add((string)open.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(open));
							open.Close();
						}
					}
				};
				// BeginInvoke defers the steps until the Shown handler has returned, so they run
				// from the modal dialog's message loop.
				form.Shown += (sender, e) => form.BeginInvoke((Action)(() =>
				{
					try
					{
						user(form);
					}
					catch (Exception ex)
					{
						error = ExceptionDispatchInfo.Capture(ex);
					}
					// Closing a modal form that set no DialogResult makes ShowDialog return
					// Cancel.
					if (form.Visible)
					{
						form.Close();
					}
				}));
				// A Windows Forms timer ticks on the UI thread, so it keeps firing inside the
				// nested loops of message boxes and the subdomain dialog.
				timer.Start();
				DialogResult result = form.ShowDialog();
				error?.Throw();
				return result;
			}
		}

		/// <summary>
		/// Chooses the protocol, the version and the certificate with that thumbprint (none when null), then clicks Save.
		/// </summary>
		static void Save(frmCertificates form, string protocol, int version, string thumbprint = null)
		{
			// Setting SelectedItem by string works only when the combo holds these exact strings.
			Find<ComboBox>(form, "comboBoxProtocol").SelectedItem = protocol;
			Find<ComboBox>(form, "comboBoxProtocolVersion").SelectedIndex = version;
			foreach (ListViewItem item in Find<ListView>(form, "lvCertificateList").Items)
			{
				// A null thumbprint matches no row, leaving every certificate deselected.
				item.Selected = item.SubItems[3].Text == thumbprint;
			}
			Find<Button>(form, "bSave").PerformClick();
		}

		static T Find<T>(Form form, string name) where T : Control
		{
			// The search goes into nested containers, and Single demands exactly one control with
			// that name.
			return (T)form.Controls.Find(name, true).Single();
		}

		static JObject HttpsEndpoint(string host, string subject, string protocols)
		{
			var endpoint = new JObject
			{
				["Url"] = $"https://{host}:{Port}/",
				["Certificate"] = new JObject { ["Subject"] = subject, ["Store"] = "My", ["Location"] = "LocalMachine", ["AllowInvalid"] = false }
			};
			// Null leaves Protocols out, as a save with the first version entry does.
			if (protocols != null)
			{
				endpoint["Protocols"] = protocols;
			}
			return new JObject { ["HttpsInlineCertStore"] = endpoint };
		}

		static void WriteEndpoints(JObject endpoints)
		{
			// Overwrites the whole file, so it holds only Kestrel.Endpoints.
			File.WriteAllText(appSettingsPath, new JObject { ["Kestrel"] = new JObject { ["Endpoints"] = endpoints } }.ToString());
		}

		static void AssertEndpoints(JObject expected)
		{
			JToken endpoints = JObject.Parse(File.ReadAllText(appSettingsPath))["Kestrel"]["Endpoints"];
			// DeepEquals compares structure and values; on failure the message shows the JSON
			// actually written.
			Assert.True(JToken.DeepEquals(expected, endpoints), endpoints.ToString());
		}
	}
}
