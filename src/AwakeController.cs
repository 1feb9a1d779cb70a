using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SmartAwake;

/// <summary>
/// The Windows side of holding the PC awake. Uses a process-wide power request, because the
/// engine decides on pool threads and SetThreadExecutionState would only cover one thread.
/// A failed native call is logged and never thrown.
/// </summary>
public sealed class AwakeController
{
    private const int PowerRequestDisplayRequired = 0;
    private const int PowerRequestSystemRequired = 1;
    private const uint PowerRequestContextVersion = 0;
    private const uint PowerRequestContextSimpleString = 0x1;
    private const uint WM_SYSCOMMAND = 0x0112;
    private const int SC_MONITORPOWER = 0xF170;
    /// <summary>SC_MONITORPOWER argument that turns the display off.</summary>
    private const int MonitorPowerOff = 2;
    private static readonly IntPtr InvalidHandleValue = new(-1);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(IntPtr powerRequest, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(IntPtr powerRequest, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    private readonly object _sync = new();
    private IntPtr _request;
    private bool _isHolding;
    private DisplayBehaviorMode _mode;

    /// <summary>The main window, which receives the monitor power-off command.</summary>
    public IntPtr TargetWindowHandle { get; set; }

    /// <summary>Set by the host while its blackout cover is showing, so none is asked for again.</summary>
    public bool ScreenBlackoutActive { get; set; }

    /// <summary>Raised when the screen should go dark but cannot be powered off without locking.</summary>
    public event EventHandler? ScreenBlackoutRequested;

    /// <summary>
    /// Takes the hold, or changes its display mode. Taking it in TurnScreenOffNoLock mode, or
    /// switching to that mode while holding, turns the screen off once.
    /// </summary>
    public void Hold(DisplayBehaviorMode mode)
    {
        lock (_sync)
        {
            if (_isHolding && _mode == mode) return;
            // The new request is set before the old one is cleared, so the PC is never left
            // unheld in between.
            IntPtr previous = _request;
            bool previousKeptDisplay = _isHolding && _mode == DisplayBehaviorMode.KeepScreenOn;
            _request = CreateRequest(mode == DisplayBehaviorMode.KeepScreenOn);
            CloseRequest(previous, previousKeptDisplay);
            _isHolding = true;
            _mode = mode;
        }

        if (mode == DisplayBehaviorMode.TurnScreenOffNoLock) TurnScreenOff();
    }

    /// <summary>Gives power management back to Windows. Does nothing when not holding.</summary>
    public void Release()
    {
        lock (_sync)
        {
            if (!_isHolding) return;
            CloseRequest(_request, _mode == DisplayBehaviorMode.KeepScreenOn);
            _request = IntPtr.Zero;
            _isHolding = false;
        }
    }

    private static IntPtr CreateRequest(bool keepDisplayOn)
    {
        try
        {
            var context = new ReasonContext
            {
                Version = PowerRequestContextVersion,
                Flags = PowerRequestContextSimpleString,
                SimpleReasonString = "Smart Awake is keeping this PC awake."
            };
            IntPtr request = PowerCreateRequest(ref context);
            if (request == InvalidHandleValue) throw new Win32Exception();

            if (!PowerSetRequest(request, PowerRequestSystemRequired)
                || keepDisplayOn && !PowerSetRequest(request, PowerRequestDisplayRequired))
            {
                var error = new Win32Exception();
                CloseRequest(request, keepDisplayOn);
                throw error;
            }
            return request;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AwakeController] Unable to hold the PC awake: {ex.Message}");
            return IntPtr.Zero;
        }
    }

    private static void CloseRequest(IntPtr request, bool displayRequested)
    {
        if (request == IntPtr.Zero) return;
        try
        {
            PowerClearRequest(request, PowerRequestSystemRequired);
            if (displayRequested) PowerClearRequest(request, PowerRequestDisplayRequired);
            CloseHandle(request);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AwakeController] Unable to release the hold: {ex.Message}");
        }
    }

    private void TurnScreenOff()
    {
        if (!ScreenOffCapability.CanPowerOffWithoutLock)
        {
            // The host shows its blackout cover and reports it back through ScreenBlackoutActive.
            if (!ScreenBlackoutActive) ScreenBlackoutRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        try
        {
            // Posted rather than sent, so a poll thread never waits on the UI thread.
            if (!PostMessage(TargetWindowHandle, WM_SYSCOMMAND, SC_MONITORPOWER, MonitorPowerOff))
                throw new Win32Exception();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AwakeController] Unable to turn the screen off: {ex.Message}");
        }
    }
}
