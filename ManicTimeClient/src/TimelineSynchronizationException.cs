using System;

namespace ManicTime.Client
{
    /// <summary>
    /// The two sides of a timeline cannot be synchronized as they stand, for example because the
    /// source removed changes the target has not received yet.
    /// </summary>
    public class TimelineSynchronizationException : Exception
    {
        public TimelineSynchronizationException(string message)
            : base(message)
        {
        }
    }
}
