/*
 * Exception for a timeline key that is missing locally; it passes the key to the shared
 * timeline-not-found base.
 */
namespace ManicTime.Client
{
	public class LocalTimelineNotFoundException : Shared.Storage.Timelines.TimelineNotFoundException
	{
		public LocalTimelineNotFoundException(string timelineKey)
			: base(timelineKey)
		{
		}
	}
}
