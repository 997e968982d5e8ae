/*
 * Each certificate is made with openssl in a throwaway temp folder, packed as a PFX, imported by
 * certmgr, then read back from its PEM so tests can use its thumbprint and expiry; the folder is
 * deleted right away. Dispose removes both certificates from the store and deletes only the
 * key-pair files that appeared after the fixture was built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CodeksServiceManager.Tests
{
	/// <summary>
	/// Adds a self-signed and a wildcard certificate, each with its key, to Mono's LocalMachine My store; removes them afterwards.
	/// </summary>
	public sealed class CertificatesFixture : IDisposable
	{
		const string KeyPairs = "/usr/share/.mono/keypairs";
		/// <summary>
		/// A field initializer runs before the constructor body, so this snapshot is taken before
		/// either Add; it is empty when the directory does not exist yet.
		/// </summary>
		readonly string[] keyPairsBefore = Directory.Exists(KeyPairs) ? Directory.GetFiles(KeyPairs) : new string[0];
		public readonly X509Certificate2 Plain, Wildcard;

		public CertificatesFixture()
		{
			Plain = Add("os002.test.local");
			Wildcard = Add("*.os002.test.local");
		}

		static X509Certificate2 Add(string name)
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			// The CN becomes the certificate's subject, and -nodes writes the private key
			// unencrypted so the next step can read it without a prompt.
			Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN={name} -keyout {dir}/key.pem -out {dir}/cert.pem");
			// The PFX password is the same one certmgr is given with -p below.
			Run("openssl", $"pkcs12 -export -legacy -in {dir}/cert.pem -inkey {dir}/key.pem -out {dir}/cert.pfx -passout pass:test");
			Run("certmgr", $"-add -c -m -p test My {dir}/cert.pfx");
			// Loaded from the PEM, this object holds no private key; it serves for thumbprint,
			// NotAfter and the store removal in Dispose.
			var certificate = new X509Certificate2(dir + "/cert.pem");
			Directory.Delete(dir, true);
			return certificate;
		}

		static void Run(string fileName, string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
			{
				process.WaitForExit();
				// A non-zero exit throws, so any failing step aborts fixture construction.
				if (process.ExitCode != 0)
				{
					throw new Exception(fileName + " " + arguments + " failed");
				}
			}
		}

		public void Dispose()
		{
			var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			store.Remove(Plain);
			store.Remove(Wildcard);
			store.Close();
			foreach (string keyPair in Directory.GetFiles(KeyPairs).Except(keyPairsBefore))
			{
				File.Delete(keyPair);
			}
		}
	}
}
