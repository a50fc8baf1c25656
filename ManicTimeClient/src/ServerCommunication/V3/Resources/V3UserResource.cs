/*
 * Timeline owner as returned by the server: username and display name.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3UserResource
    {
        public string Username { get; set; }

        public string DisplayName { get; set; }
    }
}
