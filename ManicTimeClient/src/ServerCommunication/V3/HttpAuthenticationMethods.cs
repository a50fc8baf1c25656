/*
 * Holds the lowercase names of two HTTP authentication methods, NTLM and bearer, as shared string
 * constants.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace ManicTime.Client.ServerCommunication.V3
{
	public static class HttpAuthenticationMethods
	{
		public static readonly string Ntlm = "ntlm";
		public static readonly string Bearer = "bearer";
	}
}
