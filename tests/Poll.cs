using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

static class Poll
{
    /// <summary>
    /// Waits until condition holds, checking every 10 ms, and fails after five seconds.
    /// </summary>
    public static void Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "Timed out waiting for the reply.");
            Thread.Sleep(10);
        }
    }
}
