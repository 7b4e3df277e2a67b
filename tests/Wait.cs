using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

// The task queue and the download manager are process-wide singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Wait
    {
        public static void Until(Func<bool> condition, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting");
                Thread.Sleep(10);
            }
        }
    }
}
