/*
 * Token response body holding either a token or an error string.
 */
namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    public class V3RopcgResponseResource
    {
        public string Token { get; set; }
        public string Error { get; set; }
    }
}
