/*
 * Turns an HTTP authentication result into an exception that keeps the failure status alongside a
 * message for the user. The three constructors follow the standard exception constructors and each
 * also records the status. Create chooses the message from the result's status and, for invalid
 * credentials, from its concrete type.
 */
using System;
using System.Security.Authentication;

namespace ManicTime.Client.Storage.ServerCommunication
{
    public enum HttpAuthenticationStatus
    {
        Success = 0,
        InvalidCredentials = 1,
        UnsupportedAuthenticationMethod = 2
    }

    /// <summary>
    /// Derives from AuthenticationException, so catch blocks for that type also catch this one.
    /// </summary>
    public class ManicTimeAuthenticationException : AuthenticationException
    {
        public ManicTimeAuthenticationException(
            HttpAuthenticationStatus httpAuthenticationStatus)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public ManicTimeAuthenticationException(
            HttpAuthenticationStatus httpAuthenticationStatus,
            string message)
            : base(message)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public ManicTimeAuthenticationException(
            HttpAuthenticationStatus httpAuthenticationStatus,
            string message, Exception innerException)
            : base(message, innerException)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        /// <summary>
        /// Set by every constructor and never changed afterwards.
        /// </summary>
        public HttpAuthenticationStatus AuthenticationStatus { get; }

        public static ManicTimeAuthenticationException Create(HttpAuthenticationResult authenticationResult)
        {
            switch(authenticationResult.Status)
            {
                case HttpAuthenticationStatus.InvalidCredentials:
                    // OAuth results get the short message, while any other result type also gets a
                    // hint about the 'Domain/Username' format.
                    if(authenticationResult is OAuthHttpAuthenticationResult)
                        return new ManicTimeAuthenticationException(
                            authenticationResult.Status,
                            "Invalid username or password.");
                    return new ManicTimeAuthenticationException(
                        authenticationResult.Status,
                        "Invalid username or password.\nPlease make sure username follows format 'Domain/Username'.");
                // The message names the method taken from the result's
                // SupportedAuthenticationMethod.
                case HttpAuthenticationStatus.UnsupportedAuthenticationMethod:
                    return new ManicTimeAuthenticationException(
                        authenticationResult.Status,
                        $"Unsupported authentication method, should use '{authenticationResult.SupportedAuthenticationMethod}' instead.");
                // Success, or any status not listed above, yields an exception marked Success that
                // is built without a message.
                default:
                    return new ManicTimeAuthenticationException(
                        HttpAuthenticationStatus.Success);
            }

        }
    }
}
