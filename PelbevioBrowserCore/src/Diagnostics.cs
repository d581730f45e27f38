/*
 * Reduces raw per-process memory samples and tab counts into one browser-wide summary, clamping
 * negative tab counts to zero.
 */
namespace Pelbevio.Browser.Core;

using System.Linq;

public sealed record ProcessMemorySample(int ProcessId, long PrivateBytes);

public sealed record BrowserMemorySummary(long TotalPrivateBytes, int ProcessCount, int LoadedTabCount, int SleepingTabCount);

public static class BrowserMemoryUsage
{
    public static BrowserMemorySummary Summarize(IEnumerable<ProcessMemorySample> samples, int loadedTabCount, int sleepingTabCount)
    {
        ArgumentNullException.ThrowIfNull(samples);

        // Non-positive process ids are dropped, and each process counts once at its largest
        // reading, floored at zero: samples (7, 100), (7, 300) and (0, 50) give a total of 300
        // from one process.
        var safeSamples = samples
            .Where(sample => sample.ProcessId > 0)
            .GroupBy(sample => sample.ProcessId)
            .Select(group => Math.Max(0, group.Max(sample => sample.PrivateBytes)))
            .ToArray();

        return new BrowserMemorySummary(
            safeSamples.Sum(),
            safeSamples.Length,
            Math.Max(0, loadedTabCount),
            Math.Max(0, sleepingTabCount));
    }
}
