/*
 * Response body holding the list of timelines returned by a query.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class TimelinesResource
    {
        public TimelineResource[] Timelines { get; set; }
    }
}
