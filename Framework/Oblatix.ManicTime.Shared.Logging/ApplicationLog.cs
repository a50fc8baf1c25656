/*
 * Writes the exception's full text, stack trace included, to standard error.
 */
using System;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine("Error: {0}", exception);
        }
    }
}
