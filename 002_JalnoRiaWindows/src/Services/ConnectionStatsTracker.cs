/*
 * Tracks statistics for one session: elapsed time, cumulative bytes sent and received across all
 * network interfaces that are up, and the CPU and memory use of a given process. The byte counts
 * come from the interfaces, so they cover all traffic on the machine, not only that process. Start
 * records baseline counters. Each Snapshot then adds the counter deltas since the previous call
 * and moves the baselines forward, so totals only accumulate through polling. Stop clears all
 * state.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace JalnoRia.Windows.Services;

public sealed record ConnectionStats(
    TimeSpan Elapsed,
    long UploadedBytes,
    long DownloadedBytes,
    double CpuPercent,
    long MemoryBytes);

public sealed class ConnectionStatsTracker
{
    /// <summary>
    /// Baselines are keyed by interface Id. An interface that appears mid-session gets its baseline
    /// on first sight and adds nothing until the next Snapshot.
    /// </summary>
    private readonly Dictionary<string, long> _lastReceivedByInterface = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _lastSentByInterface = new(StringComparer.Ordinal);
    private DateTimeOffset _startedAt;
    private DateTimeOffset _lastSampleAt;
    private TimeSpan _lastCpuTime;
    private long _uploadedBytes;
    private long _downloadedBytes;
    private Process? _process;

    /// <summary>
    /// The process may be null, in which case CPU and memory are reported as 0.
    /// </summary>
    public void Start(Process? process)
    {
        _process = process;
        _startedAt = DateTimeOffset.Now;
        _lastSampleAt = _startedAt;
        _lastCpuTime = process?.TotalProcessorTime ?? TimeSpan.Zero;
        ResetNetworkCounters();
        _uploadedBytes = 0;
        _downloadedBytes = 0;
    }

    public void Stop()
    {
        _process = null;
        _startedAt = default;
        _lastSampleAt = default;
        _lastCpuTime = TimeSpan.Zero;
        _lastReceivedByInterface.Clear();
        _lastSentByInterface.Clear();
        _uploadedBytes = 0;
        _downloadedBytes = 0;
    }

    public ConnectionStats Snapshot()
    {
        var now = DateTimeOffset.Now;
        // A default start time means Start has not run or Stop has cleared it, so elapsed is zero.
        var elapsed = _startedAt == default ? TimeSpan.Zero : now - _startedAt;
        var cpuPercent = 0d;
        long memoryBytes = 0;

        var process = _process;
        // CPU time since the last sample is divided by wall time and core count. For example, 0.5
        // s of CPU over 1 s on 4 cores gives 12.5%. Wall time is floored at 1 ms to avoid dividing
        // by zero, and baselines move only while the process is alive.
        if (process is not null && !process.HasExited)
        {
            var cpuTime = process.TotalProcessorTime;
            var wallSeconds = Math.Max((now - _lastSampleAt).TotalSeconds, 0.001);
            cpuPercent = Math.Clamp(
                (cpuTime - _lastCpuTime).TotalSeconds / wallSeconds / Environment.ProcessorCount * 100,
                0,
                100);
            memoryBytes = process.WorkingSet64;
            _lastSampleAt = now;
            _lastCpuTime = cpuTime;
        }

        var (downloadDelta, uploadDelta) = ReadNetworkDeltas();
        // Totals saturate at long.MaxValue rather than wrapping.
        _uploadedBytes = SaturatingAdd(_uploadedBytes, uploadDelta);
        _downloadedBytes = SaturatingAdd(_downloadedBytes, downloadDelta);

        return new ConnectionStats(elapsed, _uploadedBytes, _downloadedBytes, cpuPercent, memoryBytes);
    }

    private void ResetNetworkCounters()
    {
        _lastReceivedByInterface.Clear();
        _lastSentByInterface.Clear();
        foreach (var item in ReadInterfaceCounters())
        {
            _lastReceivedByInterface[item.InterfaceId] = item.BytesReceived;
            _lastSentByInterface[item.InterfaceId] = item.BytesSent;
        }
    }

    private (long Download, long Upload) ReadNetworkDeltas()
    {
        long download = 0;
        long upload = 0;
        // Interfaces missing from this read are dropped below, so one that returns later starts
        // from a fresh baseline instead of a stale one.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var item in ReadInterfaceCounters())
        {
            seen.Add(item.InterfaceId);
            if (_lastReceivedByInterface.TryGetValue(item.InterfaceId, out var lastReceived))
            {
                download = SaturatingAdd(download, CounterDelta(item.BytesReceived, lastReceived));
            }
            if (_lastSentByInterface.TryGetValue(item.InterfaceId, out var lastSent))
            {
                upload = SaturatingAdd(upload, CounterDelta(item.BytesSent, lastSent));
            }

            _lastReceivedByInterface[item.InterfaceId] = item.BytesReceived;
            _lastSentByInterface[item.InterfaceId] = item.BytesSent;
        }

        foreach (var id in _lastReceivedByInterface.Keys.Where(id => !seen.Contains(id)).ToArray())
        {
            _lastReceivedByInterface.Remove(id);
        }
        foreach (var id in _lastSentByInterface.Keys.Where(id => !seen.Contains(id)).ToArray())
        {
            _lastSentByInterface.Remove(id);
        }
        return (download, upload);
    }

    private static IEnumerable<(string InterfaceId, long BytesReceived, long BytesSent)> ReadInterfaceCounters()
    {
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            // Only IPv4 statistics are read.
            var statistics = network.GetIPv4Statistics();
            yield return (
                network.Id,
                NormalizeCounter(statistics.BytesReceived),
                NormalizeCounter(statistics.BytesSent));
        }
    }

    private static long NormalizeCounter(long value)
    {
        // Some Windows network providers report 32-bit byte counters as signed values.
        // Reinterpret that bit pattern as uint so counter rollover math stays stable.
        if (value < 0 && value >= int.MinValue)
        {
            // A negative value in 32-bit range is read as its unsigned bit pattern, for example -1
            // becomes 4294967295; values below int.MinValue become 0.
            return (uint)value;
        }

        return Math.Max(value, 0);
    }

    /// <summary>
    /// A backward step is treated as a 32-bit wrap when both values fit in 32 bits. For example,
    /// previous 4294967290 and current 10 give 4294967296 - 4294967290 + 10 = 16. Any other
    /// decrease counts as a reset and yields 0.
    /// </summary>
    private static long CounterDelta(long current, long previous)
    {
        if (current >= previous)
        {
            return current - previous;
        }

        if (current >= 0
            && previous >= 0
            && current <= uint.MaxValue
            && previous <= uint.MaxValue)
        {
            unchecked
            {
                const long uint32Modulo = 4_294_967_296;
                return uint32Modulo - previous + current;
            }
        }

        return 0;
    }

    /// <summary>
    /// Non-positive deltas are ignored, and the sum is capped at long.MaxValue instead of
    /// overflowing.
    /// </summary>
    private static long SaturatingAdd(long total, long delta)
        => delta <= 0
            ? total
            : total <= long.MaxValue - delta
                ? total + delta
                : long.MaxValue;
}
