namespace Jantar.JantarLibEX.Miscellaneous
{
	/// <summary>
	/// The program whose HTTP endpoint the certificate dialog configures.
	/// </summary>
	public enum CertificateUsage
	{
		CodeksService,
		EVem
	}
}
