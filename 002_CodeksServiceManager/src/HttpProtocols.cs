using System;

namespace Jantar.Web.Shared
{
	/// <summary>
	/// HTTP protocol versions of an endpoint; the names are the values of the Kestrel "Protocols" setting.
	/// </summary>
	[Flags]
	public enum HttpProtocols
	{
		Http1 = 1,
		Http2 = 2,
		Http1AndHttp2 = Http1 | Http2,
		Http3 = 4,
		Http1AndHttp2AndHttp3 = Http1 | Http2 | Http3
	}
}
