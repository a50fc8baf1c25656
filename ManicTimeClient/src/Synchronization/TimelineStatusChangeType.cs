/*
 * Three stages a timeline status change reports: started, completed or error.
 */
namespace ManicTime.Client.Synchronization
{
    public enum TimelineStatusChangeType
    {
        Started,
        Completed,
        ErrorOccured
    }
}
