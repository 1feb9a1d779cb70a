using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SmartAwake;

/// <summary>
/// Detects whether this PC can truly power the display off without the session
/// locking. On Modern Standby hardware with sign-in required when the display
/// wakes, callers fall back to a blackout cover instead.
/// </summary>
public static class ScreenOffCapability
{
    // SYSTEM_POWER_CAPABILITIES is 76 bytes with AoAc at offset 20.
    private const int SystemPowerCapabilitiesLevel = 4;   // SystemPowerCapabilities
    /// <summary>
    /// The buffer size passed to CallNtPowerInformation; too small a size makes the call fail with
    /// a non-zero status.
    /// </summary>
    private const int SystemPowerCapabilitiesSize = 76;
    /// <summary>
    /// A non-zero byte here means the platform uses Modern Standby.
    /// </summary>
    private const int AoAcFieldOffset = 20;

    private static readonly Guid NoSubgroupGuid =
        new("fea3413e-7e05-4911-9a71-700331f1c294");
    private static readonly Guid ConsoleLockGuid =
        new("0e796bdb-100d-47d6-a2d5-f7d2daa51f51");

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern uint CallNtPowerInformation(
        int informationLevel,
        nint inputBuffer, uint inputBufferSize,
        nint outputBuffer, uint outputBufferSize);

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(
        nint userRootPowerKey, out nint activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(
        nint rootPowerKey, ref Guid schemeGuid,
        ref Guid subGroupGuid, ref Guid settingGuid, out uint valueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(
        nint rootPowerKey, ref Guid schemeGuid,
        ref Guid subGroupGuid, ref Guid settingGuid, out uint valueIndex);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Runs once per process; the result is fixed for the app's lifetime even if power settings
    /// change later.
    /// </summary>
    static ScreenOffCapability()
    {
        try
        {
            if (!IsModernStandby())
            {
                // Classic platform without Modern Standby.
                CanPowerOffWithoutLock = true;
                // Empty reason means no fallback is needed.
                UnsupportedReason = string.Empty;
            }
            else if (!IsSignInRequiredOnWake())
            {
                // Modern Standby, but no sign-in is required when the display wakes.
                CanPowerOffWithoutLock = true;
                UnsupportedReason = string.Empty;
            }
            else
            {
                // Modern Standby with sign-in required on wake: use the blackout fallback.
                CanPowerOffWithoutLock = false;
                UnsupportedReason =
                    "This PC uses Modern Standby, and Windows is set to require sign-in when " +
                    "the display wakes.";
            }
        }
        catch (Exception ex)
        {
            // Any failure during detection falls back to the blackout cover rather than risk
            // locking the session.
            CanPowerOffWithoutLock = false;
            UnsupportedReason = "Screen power-off support could not be determined on this PC.";
            Console.WriteLine($"[ScreenOffCapability] Detection failed: {ex.Message}");
        }

        Console.WriteLine(CanPowerOffWithoutLock
            ? "[ScreenOffCapability] True screen power-off is supported."
            : $"[ScreenOffCapability] Using blackout fallback: {UnsupportedReason}");
    }

    /// <summary>
    /// True if the display can be powered off without locking: a machine without
    /// Modern Standby, or Modern Standby with Console Lock disabled.
    /// </summary>
    public static bool CanPowerOffWithoutLock { get; }

    public static string UnsupportedReason { get; }

    /// <summary>Parses SYSTEM_POWER_CAPABILITIES (level 4) and returns AoAc.</summary>
    private static bool IsModernStandby()
    {
        // Unmanaged output buffer; freed in finally even when the call fails.
        var output = Marshal.AllocHGlobal(SystemPowerCapabilitiesSize);
        try
        {
            uint status = CallNtPowerInformation(
                SystemPowerCapabilitiesLevel,
                nint.Zero, 0,
                output, SystemPowerCapabilitiesSize);
            // Zero is success; anything else throws and sends the constructor to its catch branch.
            if (status != 0)
                throw new InvalidOperationException($"CallNtPowerInformation failed (NTSTATUS=0x{status:X8}).");

            return Marshal.ReadByte(output, AoAcFieldOffset) != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(output);
        }
    }

    /// <summary>
    /// True if Windows asks for sign-in when the display wakes. Reads the AC and DC
    /// index of GUID_CONSOLE_LOCK in the active power scheme; a non-zero value, or a
    /// failed read, counts as enabled.
    /// </summary>
    private static bool IsSignInRequiredOnWake()
    {
        // The returned scheme pointer is allocated by Windows and must be released with LocalFree,
        // as done in finally.
        uint status = PowerGetActiveScheme(nint.Zero, out nint schemePtr);
        if (status != 0 || schemePtr == nint.Zero)
            throw new InvalidOperationException($"PowerGetActiveScheme failed (Win32={status}).");

        try
        {
            var scheme = Marshal.PtrToStructure<Guid>(schemePtr);
            var subGroup = NoSubgroupGuid;
            var setting = ConsoleLockGuid;

            // A failed read counts as enabled, so uncertainty leans toward the blackout fallback.
            bool enabledAc = PowerReadACValueIndex(nint.Zero, ref scheme, ref subGroup, ref setting, out var ac) != 0
                             || ac != 0;
            bool enabledDc = PowerReadDCValueIndex(nint.Zero, ref scheme, ref subGroup, ref setting, out var dc) != 0
                             || dc != 0;

            // Either power source requiring sign-in is enough, since the PC may switch between AC
            // and DC while awake.
            return enabledAc || enabledDc;
        }
        finally
        {
            LocalFree(schemePtr);
        }
    }
}
