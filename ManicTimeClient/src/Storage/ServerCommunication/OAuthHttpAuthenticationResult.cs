/*
 * Authentication result that also carries the OAuth access token. Status and supported method come
 * from the base result.
 */
namespace ManicTime.Client.Storage.ServerCommunication
{
    public class OAuthHttpAuthenticationResult : HttpAuthenticationResult
    {
        public OAuthHttpAuthenticationResult(HttpAuthenticationStatus status,
                                             string supportedAuthenticationMethod,
                                             string accessToken) : base(status, supportedAuthenticationMethod)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }
}
