using System;
using System.Windows.Forms;
using Jantar.JantarLibEX.Miscellaneous;

namespace CodeksServiceManager
{
	static class Program
	{
		/// <summary>
		/// Shows the certificate dialog for a usage and a port, with appsettings.json beside the program.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length != 2 || !Enum.TryParse(args[0], out CertificateUsage usage) || !int.TryParse(args[1], out int port))
			{
				Console.Error.WriteLine("usage: CodeksServiceManager.Example <CodeksService|EVem> <port>");
				return 2;
			}
			Application.EnableVisualStyles();
			Application.Run(new frmCertificates(usage) { Port = port });
			return 0;
		}
	}
}
