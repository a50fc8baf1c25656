using System;
using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Times the block until the result is disposed and writes the time to the trace.
        /// </summary>
        public static IDisposable Task(string name)
        {
            return new ProfilerTask(name);
        }

        private class ProfilerTask : IDisposable
        {
            private readonly string _name;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            public ProfilerTask(string name)
            {
                _name = name;
            }

            public void Dispose()
            {
                Trace.WriteLine(string.Format("{0}: {1} ms", _name, _stopwatch.ElapsedMilliseconds));
            }
        }
    }
}
