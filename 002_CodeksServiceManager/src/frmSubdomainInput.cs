using System.Windows.Forms;

namespace CodeksServiceManager
{
	/// <summary>
	/// Asks for the subdomain that replaces the "*" of a wildcard certificate.
	/// </summary>
	public partial class frmSubdomainInput : Form
	{
		private string domain;

		/// <summary>
		/// The typed subdomain followed by the domain of the certificate.
		/// </summary>
		public string NewHostName
		{
			get { return tbSubdomain.Text + domain; }
		}

		/// <param name="domain">Domain of the wildcard certificate without the "*", e.g. ".example.com"</param>
		public frmSubdomainInput(string domain)
		{
			InitializeComponent();
			this.domain = domain;
			lblSubdomain.Text = "Subdomain for *" + domain;
		}
	}
}
