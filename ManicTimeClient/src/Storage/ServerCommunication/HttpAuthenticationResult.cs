/*
 * Immutable result of an authentication attempt: the status and the authentication method the
 * server supports.
 */
namespace ManicTime.Client.Storage.ServerCommunication
{
    public class HttpAuthenticationResult
    {
        public HttpAuthenticationResult(HttpAuthenticationStatus status, string supportedAuthenticationMethod)
        {
            Status = status;
            SupportedAuthenticationMethod = supportedAuthenticationMethod;
        }

        public HttpAuthenticationStatus Status { get; }

        public string SupportedAuthenticationMethod { get; }
    }
}
