/*
 * Immutable pair of the local and remote synchronization states for one timeline, as returned by
 * synchronization state handlers.
 */
namespace ManicTime.Client.Storage.Synchronization
{
	public class TimelineSynchronizationStates
	{
		public TimelineSynchronizationStates(TimelineSynchronizationState local, TimelineSynchronizationState remote)
		{
			Local = local;
			Remote = remote;
		}

		public TimelineSynchronizationState Local { get; }
		public TimelineSynchronizationState Remote { get; }
	}
}
