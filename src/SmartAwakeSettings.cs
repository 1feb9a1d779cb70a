namespace SmartAwake;

/// <summary>
/// Everything the view model saves between runs. The defaults are the view model's own starting
/// values, so a first start with no settings file behaves as its field initialisers say.
/// </summary>
public sealed class SmartAwakeSettings
{
    public bool SmartModeEnabled { get; set; }
    public bool KeepAwakeIndefinitely { get; set; }
    public DateTime? KeepAwakeUntilLocal { get; set; }
    public DateTime? WakeAtLocal { get; set; }
    public ScheduledPowerAction? PowerAction { get; set; }
    public DateTime? PowerActionAtLocal { get; set; }
    public bool StartWithWindows { get; set; }
    public DisplayBehaviorMode DisplayMode { get; set; } = DisplayBehaviorMode.KeepScreenOn;
    public double DownloadThresholdKbps { get; set; } = 100;
    public int PollIntervalSeconds { get; set; } = 5;
    public int IdleTimeoutMinutes { get; set; } = 3;
    public int DisableCooldownSeconds { get; set; } = 20;
    public bool ShowWindowOnStart { get; set; } = true;
    public bool OpenMaximizedOnStart { get; set; }
    public bool RememberIndefiniteHold { get; set; }
    public int MouseSimMinSeconds { get; set; } = 5;
    public int MouseSimMaxSeconds { get; set; } = 15;
    /// <summary>MOD_CONTROL | MOD_ALT, the RegisterHotKey values of HotkeyUtil.</summary>
    public uint StopMouseHotkeyModifiers { get; set; } = 0x0002 | 0x0001;
    /// <summary>VK_M.</summary>
    public uint StopMouseHotkeyVirtualKey { get; set; } = 0x4D;
    public MainMode SelectedMainMode { get; set; } = MainMode.StayAwakeUntilCondition;
    public StayAwakeCondition AwakeCondition { get; set; } = StayAwakeCondition.DownloadsFinish;
    public SessionEndAction EndAction { get; set; } = SessionEndAction.AllowSleep;
    public double TaskCpuThresholdPercent { get; set; } = 5;
    public int TaskIdleMinutes { get; set; } = 5;
    public int PowerTimerMinutes { get; set; } = 30;
    public bool UseMaxDurationCap { get; set; }
    public double MaxDurationHours { get; set; } = 2;
}
