/*
 * Thrown for a timeline key that is missing remotely, and carries only the key.
 */
using Shared.Storage.Timelines;

namespace ManicTime.Client
{
	public class RemoteTimelineNotFoundException : TimelineNotFoundException
	{
		public RemoteTimelineNotFoundException(string timelineKey) : base(timelineKey)
		{
		}
	}
}
