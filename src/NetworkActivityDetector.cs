using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace SmartAwake;

/// <summary>
/// Monitors total download speed using operating system network statistics.
/// Returns bytes per second.
/// </summary>
public sealed class NetworkActivityDetector : IActivityDetector
{
    public string Name => "Network Interface";

    private long _lastTotalBytes;
    private string _lastInterfaceIds = string.Empty;
    private DateTime _lastSampleTime;
    private volatile bool _isWarmedUp;
    private bool _disposed;

    public NetworkActivityDetector()
    {
        try
        {
            // Take initial byte reading
            var firstBytes = GetTotalBytesReceived(out _lastInterfaceIds);
            _lastTotalBytes = firstBytes;
            _lastSampleTime = DateTime.UtcNow;

            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Count();
            Console.WriteLine($"[NetworkActivityDetector] Monitoring {nics} interface(s).");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NetworkActivityDetector] Initialization error: {ex.Message}");
        }
    }

    public double GetDownloadSpeed()
    {
        // Once disposed, no more samples are taken.
        if (_disposed) throw new ObjectDisposedException(nameof(NetworkActivityDetector));

        // The first sample after construction is taken again right here, so a long gap since
        // construction doesn't give one inflated reading.
        if (!_isWarmedUp)
        {
            // First call: set baseline and return 0
            _lastTotalBytes = GetTotalBytesReceived(out _lastInterfaceIds);
            _lastSampleTime = DateTime.UtcNow;
            _isWarmedUp = true;
            return 0;
        }

        var now = DateTime.UtcNow;
        var currentBytes = GetTotalBytesReceived(out var interfaceIds);
        var secondsElapsed = (now - _lastSampleTime).TotalSeconds;

        // The clock may not have moved between two quick calls; returning here leaves the old
        // baseline in place.
        if (secondsElapsed <= 0) return 0;

        // Bytes per second since the last sample, for example 5,242,880 bytes over 2 s gives
        // 2,621,440 B/s. A counter drop gives a negative value, which is reported as 0. When an
        // interface went up or down, the totals cover different interfaces, so the sample only
        // sets the new baseline and is reported as 0.
        var speed = (currentBytes - _lastTotalBytes) / secondsElapsed;
        var sameInterfaces = interfaceIds == _lastInterfaceIds;
        _lastTotalBytes = currentBytes;
        _lastInterfaceIds = interfaceIds;
        _lastSampleTime = now;

        // Guard against NaN, Infinity, negative values
        if (!sameInterfaces || double.IsNaN(speed) || double.IsInfinity(speed) || speed < 0)
            return 0;

        return speed;
    }

    /// <summary>
    /// Adds up only interfaces that are up and not loopback, so when an interface goes up or down
    /// the total jumps between two samples. The ids of the interfaces counted come back too.
    /// </summary>
    private static long GetTotalBytesReceived(out string interfaceIds)
    {
        long total = 0;
        interfaceIds = string.Empty;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            try
            {
                total += nic.GetIPStatistics().BytesReceived;
                interfaceIds += nic.Id + ";";
            }
            catch { /* interface may not support stats */ }
        }
        return total;
    }

    public static double ToKilobytesPerSecond(double bytesPerSecond)
        => bytesPerSecond / 1024.0;

    public static double ToMegabytesPerSecond(double bytesPerSecond)
        => bytesPerSecond / (1024.0 * 1024.0);

    public static string FormatSpeed(double bytesPerSecond)
    {
        // Switches to MB/s at 1 MiB/s, for example 1,572,864 B/s gives "1.50 MB/s" and 51,200 B/s
        // gives "50.0 KB/s".
        return bytesPerSecond >= 1024 * 1024
            ? $"{ToMegabytesPerSecond(bytesPerSecond):0.00} MB/s"
            : $"{ToKilobytesPerSecond(bytesPerSecond):0.0} KB/s";
    }

    public void Dispose() { _disposed = true; }
}
