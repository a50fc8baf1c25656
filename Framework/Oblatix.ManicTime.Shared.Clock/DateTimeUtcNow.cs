/*
 * Returns the current UTC time from one static entry point.
 */
using System;

namespace Oblatix.ManicTime.Shared.Clock
{
    public static class DateTimeUtcNow
    {
        public static DateTime Invoke() => DateTime.UtcNow;
    }
}
