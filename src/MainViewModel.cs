/*
 * Backs the main window of a stay-awake utility. It turns user input into calls on the awake
 * engine, the process monitor, the power and wake schedulers, the mouse simulator and the startup
 * manager, and it exposes their state as bindable properties. The constructor wires events,
 * restores saved settings and only then starts the engine. Engine, monitor and scheduler callbacks
 * can arrive on other threads, so they go through RunOnUi before they touch any state. A
 * one-second DispatcherTimer refreshes countdowns, enforces the session time cap and clears wake
 * times that have passed. Most changes end in PersistSettings, which does nothing while a restore
 * is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SmartAwake
{
    public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Guards only the lazy creation of _shutdownTask, so concurrent ShutdownAsync callers
        /// share one teardown instead of starting two.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Its token is handed to the engine in the constructor. ShutdownCoreAsync cancels it
        /// before waiting for the engine to stop and disposes it last.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly AppSettingsStore _settingsStore = new();
        private readonly StartupManager _startupManager = new();
        private readonly AwakeController _awakeController = new();
        /// <summary>
        /// The detector list goes to the engine in the constructor. The only detector registered
        /// here is the network one, which supplies the download speed shown in FormattedSpeed.
        /// </summary>
        private readonly List<IActivityDetector> _detectors = [new NetworkActivityDetector()];
        private readonly SmartAwakeEngine _engine;
        /// <summary>
        /// Null when the WakeScheduler constructor throws. Every use in this class checks for null
        /// first, and WakeSchedulerAvailable exposes the result to the view.
        /// </summary>
        private readonly WakeScheduler? _wakeScheduler;
        private readonly PowerActionScheduler _powerActionScheduler;
        private readonly MouseSimulator _mouseSimulator = new();

        private readonly ProcessActivityMonitor _taskMonitor = new();
        /// <summary>
        /// Created in the constructor and ticking on the UI dispatcher, so OnCountdownTick can
        /// touch bindable state directly.
        /// </summary>
        private readonly DispatcherTimer _countdownTimer;

        /// <summary>
        /// Set by the first ShutdownAsync call. Later calls await the same task, so teardown runs
        /// at most once.
        /// </summary>
        private Task? _shutdownTask;
        /// <summary>
        /// True only while LoadAndApplySettings runs. PersistSettings returns early in that window,
        /// so setters called during the restore cannot write half-restored values back to disk.
        /// </summary>
        private bool _isRestoringSettings;
        /// <summary>
        /// Set while StartWithWindows is assigned from the startup manager's real state. The setter
        /// then updates the field and notifies, but it does not call SetEnabled again and does not
        /// recurse.
        /// </summary>
        private bool _suppressStartupUpdate;
        /// <summary>
        /// Set around programmatic assignments of the display mode. The setter still raises its
        /// notifications, but it skips pushing the mode to the engine, persisting and showing the
        /// capability warning.
        /// </summary>
        private bool _suppressDisplayModeUpdate;

        // ---- Mode + condition selection ----
        private MainMode _selectedMainMode = MainMode.StayAwakeUntilCondition;
        /// <summary>
        /// The condition currently chosen in the picker. It is copied into _activeSessionCondition
        /// only when a session starts.
        /// </summary>
        private StayAwakeCondition _selectedCondition = StayAwakeCondition.DownloadsFinish;
        private SessionEndAction _selectedEndAction = SessionEndAction.AllowSleep;
        private bool _isIndefiniteActive;
        /// <summary>
        /// Local time the indefinite hold began. IndefiniteStatusText reads it, and it is cleared
        /// whenever the hold is released.
        /// </summary>
        private DateTime? _indefiniteStartedAtLocal;

        // ---- Stay-awake session (downloads / specific task) ----
        private bool _isSessionActive;
        /// <summary>
        /// Snapshot of the picker taken when a session starts. Status texts and completion checks
        /// follow the running session, not later picker changes.
        /// </summary>
        private StayAwakeCondition _activeSessionCondition = StayAwakeCondition.DownloadsFinish;
        /// <summary>
        /// End action captured at session start. CompleteSession reads it after the session flag is
        /// cleared.
        /// </summary>
        private SessionEndAction _activeEndAction = SessionEndAction.AllowSleep;
        private double _activeThresholdKbps;
        private int _activeIdleTimeoutMinutes;
        private string _activeTaskName = string.Empty;
        private double _activeCpuThresholdPercent;
        private int _activeTaskIdleMinutes;
        private bool _useMaxDurationCap;
        /// <summary>
        /// Raw text of the cap input. When the cap fires, the completion message echoes this text
        /// exactly as it was typed.
        /// </summary>
        private string _maxDurationHoursInput = "2";
        /// <summary>
        /// Absolute local deadline of the time cap. It is null when the cap is off or no session is
        /// running, and OnCountdownTick compares it with DateTime.Now.
        /// </summary>
        private DateTime? _activeMaxDeadlineLocal;

        // ---- Session inputs ----
        private string _thresholdKbpsInput = "100";
        /// <summary>
        /// Inputs are kept as raw text. Bad input only surfaces when an action parses it with
        /// ParseInt or ParseDouble and the parser throws.
        /// </summary>
        private string _idleTimeoutInput = "3";
        private RunningTaskInfo? _selectedTask;
        private string _taskCpuThresholdInput = "5";
        private string _taskIdleMinutesInput = "5";

        // ---- Live session telemetry ----
        private string _taskCpuText = "--";
        private string _sessionStatusText = string.Empty;
        /// <summary>
        /// Bytes per second from the last engine status. FormattedSpeed formats it on demand.
        /// </summary>
        private double _downloadSpeed;
        /// <summary>
        /// The engine's state string. VisualStateKey and StatusIndicatorText compare it with
        /// "ACTIVE", and ApplyStatus compares it with "IDLE".
        /// </summary>
        private string _engineStateText = "OFF";
        private string _idleTime = "0s";
        private bool _isAwake;

        // ---- Power timer ----
        private ScheduledPowerAction _selectedPowerAction;
        private string _powerAfterMinutesInput = "30";
        /// <summary>
        /// Remaining time captured at pause. A non-null value means paused (IsPowerPaused), and
        /// during a pause the scheduler itself has nothing armed.
        /// </summary>
        private TimeSpan? _powerPausedRemaining;
        /// <summary>
        /// Action to re-arm on resume, captured together with the remaining time.
        /// </summary>
        private ScheduledPowerAction? _powerPausedAction;

        // ---- Wake timer ----
        private DateTime _wakeScheduleDate = DateTime.Today;
        /// <summary>
        /// Default wake time is thirty minutes after construction, formatted with the invariant
        /// culture as HH:mm.
        /// </summary>
        private string _wakeScheduleTime = DateTime.Now.AddMinutes(30).ToString("HH:mm", CultureInfo.InvariantCulture);
        private string _wakeScheduleText = "Not scheduled";

        // ---- Mouse mover ----
        private string _mouseSimMinInput = "5";
        private string _mouseSimMaxInput = "15";
        private bool _mouseSimRunning;

        // ---- Settings / preferences ----
        private uint _stopMouseHotkeyModifiers = HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_ALT;
        /// <summary>
        /// Defaults to the Control and Alt modifiers with VK_M. LoadAndApplySettings falls back to
        /// the same pair when either saved value is zero.
        /// </summary>
        private uint _stopMouseHotkeyVirtualKey = HotkeyUtil.VK_M;
        private bool _isSettingsOpen;
        private DisplayBehaviorMode _selectedDisplayBehaviorMode = DisplayBehaviorMode.KeepScreenOn;
        private bool _startWithWindows;
        private bool _showWindowOnStart = true;
        private bool _openMaximizedOnStart;
        private bool _rememberIndefiniteHold;
        /// <summary>
        /// Poll and cooldown inputs reach the engine only through ApplyAdvancedSettings.
        /// </summary>
        private string _pollIntervalInput = "5";
        private string _cooldownInput = "20";

        // ---- Feedback ----
        private string _lastActionMessage = "Ready";

        // ---- Hotkey capture ----
        private bool _isCapturingHotkey;

        /// <summary>
        /// Order matters here. Commands and the timer are built first, then events are wired and
        /// the wake scheduler is created if possible. Saved settings are restored next, so
        /// behaviour options, display mode and any held override reach the engine before Start is
        /// called. ApplyStatus and RefreshSchedules then seed the bindings from the engine's first
        /// status.
        /// </summary>
        public MainViewModel()
        {
            // Each picker lists every value of its enum as returned by Enum.GetValues.
            AvailableConditions = Enum.GetValues<StayAwakeCondition>();
            AvailableEndActions = Enum.GetValues<SessionEndAction>();
            AvailablePowerActions = Enum.GetValues<ScheduledPowerAction>();
            AvailableDisplayBehaviorModes = Enum.GetValues<DisplayBehaviorMode>();
            RunningTasks = [];

            // Each command discards its parameter and calls one private action method.
            StartStopSessionCommand = new RelayCommand(_ => StartStopSession());
            RefreshTasksCommand = new RelayCommand(_ => RefreshRunningTasks());
            ToggleIndefiniteCommand = new RelayCommand(_ => ToggleIndefiniteHold());
            SchedulePowerAfterCommand = new RelayCommand(_ => SchedulePowerAfter());
            CancelPowerActionCommand = new RelayCommand(_ => CancelPowerAction());
            PauseResumePowerCommand = new RelayCommand(_ => PauseResumePower());
            ScheduleWakeCommand = new RelayCommand(_ => ScheduleWake());
            CancelWakeCommand = new RelayCommand(_ => CancelWake());
            ToggleMouseSimCommand = new RelayCommand(_ => ToggleMouseSimulator());
            ApplyAdvancedSettingsCommand = new RelayCommand(_ => ApplyAdvancedSettings());
            ResetToDefaultsCommand = new RelayCommand(_ => ResetToDefaults());

            // Background priority queues ticks behind input and rendering work on the dispatcher.
            _countdownTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // The handler runs on the UI thread, because the timer belongs to the dispatcher of
            // the thread that created it.
            _countdownTimer.Tick += (_, _) => OnCountdownTick();

            // Re-raises the controller's blackout request with this view model as sender, so the
            // host window only needs to subscribe here.
            _awakeController.ScreenBlackoutRequested += (_, e) =>
                ScreenBlackoutRequested?.Invoke(this, e);

            _engine = new SmartAwakeEngine(_detectors, _awakeController);
            // Engine status events can come from a background thread. OnEngineStatusChanged
            // marshals them to the UI thread before applying them.
            _engine.StatusChanged += OnEngineStatusChanged;

            _taskMonitor.ProgressChanged += OnTaskMonitorProgress;
            _taskMonitor.Completed += OnTaskMonitorCompleted;

            // The power scheduler and the wake scheduler share one ScheduleChanged handler, which
            // refreshes texts and persists.
            _powerActionScheduler = new PowerActionScheduler();
            _powerActionScheduler.ScheduleChanged += OnScheduleChanged;

            // A failing wake scheduler is not fatal. The feature is switched off, and the
            // exception message appears in WakeScheduleText and on the console.
            try
            {
                _wakeScheduler = new WakeScheduler();
                _wakeScheduler.ScheduleChanged += OnScheduleChanged;
            }
            catch (Exception ex)
            {
                _wakeScheduler = null;
                _wakeScheduleText = $"Unavailable: {ex.Message}";
                Console.WriteLine($"[WakeScheduler] Disabled: {ex.Message}");
            }

            // Must run after both schedulers exist, because it may re-arm a saved wake time and a
            // saved power timer.
            LoadAndApplySettings();

            _engine.Start(_cts.Token);
            ApplyStatus(_engine.GetCurrentStatus());
            RefreshSchedules();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler? ScreenBlackoutRequested;
        /// <summary>
        /// Raised after the stop-mouse shortcut changes, so a host can register the new modifier
        /// and key pair.
        /// </summary>
        public event EventHandler? HotkeyChanged;

        // ---------------- External services ----------------

        public void SetScreenBlackoutActive(bool active)
        {
            _awakeController.ScreenBlackoutActive = active;
        }

        public void SetWindowHandle(IntPtr hwnd)
        {
            // Passed straight to the awake controller, which keeps the handle of the window it
            // works with.
            _awakeController.TargetWindowHandle = hwnd;
        }

        /// <summary>
        /// Called before a power-changing action is armed (sleep/hibernate/shutdown). Returning false
        /// cancels the action. Wired up by the host window to show a confirmation dialog.
        /// </summary>
        public Func<ScheduledPowerAction, DateTime, bool>? ConfirmPowerActionRequested { get; set; }

        /// <summary>
        /// Called before a stay-awake session that ends with a power-changing action starts.
        /// Returning false cancels starting the session. Wired up by the host window.
        /// </summary>
        public Func<string, bool>? ConfirmSessionEndRequested { get; set; }

        /// <summary>
        /// Non-fatal notices. Wired up by the host window.
        /// </summary>
        public Action<string>? WarningRequested { get; set; }

        // ---------------- Commands ----------------

        public ICommand StartStopSessionCommand { get; }
        public ICommand RefreshTasksCommand { get; }
        public ICommand ToggleIndefiniteCommand { get; }
        public ICommand SchedulePowerAfterCommand { get; }
        public ICommand CancelPowerActionCommand { get; }
        public ICommand PauseResumePowerCommand { get; }
        public ICommand ScheduleWakeCommand { get; }
        public ICommand CancelWakeCommand { get; }
        public ICommand ToggleMouseSimCommand { get; }
        public ICommand ApplyAdvancedSettingsCommand { get; }
        public ICommand ResetToDefaultsCommand { get; }

        // ---------------- Options / pickers ----------------

        public IReadOnlyList<StayAwakeCondition> AvailableConditions { get; }
        public IReadOnlyList<SessionEndAction> AvailableEndActions { get; }
        public IReadOnlyList<ScheduledPowerAction> AvailablePowerActions { get; }
        public IReadOnlyList<DisplayBehaviorMode> AvailableDisplayBehaviorModes { get; }
        public ObservableCollection<RunningTaskInfo> RunningTasks { get; }

        // ---------------- Main mode ----------------

        public bool IsStayAwakeModeSelected
        {
            // Three radio-style flags share one enum field. Assigning false is ignored, and
            // assigning true goes through SetMainMode.
            get => _selectedMainMode == MainMode.StayAwakeUntilCondition;
            set { if (value) SetMainMode(MainMode.StayAwakeUntilCondition); }
        }

        public bool IsIndefiniteModeSelected
        {
            get => _selectedMainMode == MainMode.StayAwakeIndefinitely;
            set { if (value) SetMainMode(MainMode.StayAwakeIndefinitely); }
        }

        public bool IsPowerTimerModeSelected
        {
            get => _selectedMainMode == MainMode.PowerTimer;
            set { if (value) SetMainMode(MainMode.PowerTimer); }
        }

        /// <summary>
        /// Returns at once for the same mode. Otherwise it notifies all three flags, because
        /// switching one radio changes two of them, then refreshes the hero properties and
        /// persists.
        /// </summary>
        private void SetMainMode(MainMode mode)
        {
            if (_selectedMainMode == mode) return;
            _selectedMainMode = mode;
            OnPropertyChanged(nameof(IsStayAwakeModeSelected));
            OnPropertyChanged(nameof(IsIndefiniteModeSelected));
            OnPropertyChanged(nameof(IsPowerTimerModeSelected));
            NotifyHeroProperties();
            PersistSettings();
        }

        /// <summary>
        /// A mode change is allowed only while nothing is armed: no session, no visible power
        /// countdown and no indefinite hold.
        /// </summary>
        public bool CanChangeMode => !IsSessionActive && !IsPowerCountdownVisible && !IsIndefiniteActive;
        public bool IsModeLocked => !CanChangeMode;
        public string ModeLockHintText
        {
            get
            {
                // Checked in the order session, hold, countdown, and the first state that applies
                // gives the hint.
                if (IsSessionActive) return "Stop watching to switch modes.";
                if (IsIndefiniteActive) return "Release the hold to switch modes.";
                if (IsPowerCountdownVisible) return "Cancel the power timer to switch modes.";
                return string.Empty;
            }
        }

        public StayAwakeCondition SelectedCondition
        {
            get => _selectedCondition;
            set
            {
                // SetProperty returns false when the value is unchanged, so choosing the same
                // condition again skips everything below.
                if (!SetProperty(ref _selectedCondition, value)) return;
                OnPropertyChanged(nameof(IsDownloadConditionSelected));
                OnPropertyChanged(nameof(IsTaskConditionSelected));
                // Selecting the task condition while the list is empty fills it once, so the
                // picker is not blank. Later refreshes need the Refresh command.
                if (value == StayAwakeCondition.SpecificTaskFinishes && RunningTasks.Count == 0)
                {
                    RefreshRunningTasks();
                }
                PersistSettings();
            }
        }

        public bool IsDownloadConditionSelected => _selectedCondition == StayAwakeCondition.DownloadsFinish;
        public bool IsTaskConditionSelected => _selectedCondition == StayAwakeCondition.SpecificTaskFinishes;

        public SessionEndAction SelectedEndAction
        {
            get => _selectedEndAction;
            set { if (SetProperty(ref _selectedEndAction, value)) PersistSettings(); }
        }

        /// <summary>
        /// These text inputs do not save by themselves. Their values reach disk the next time some
        /// other change calls PersistSettings.
        /// </summary>
        public string ThresholdKbpsInput { get => _thresholdKbpsInput; set => SetProperty(ref _thresholdKbpsInput, value); }
        public string IdleTimeoutInput { get => _idleTimeoutInput; set => SetProperty(ref _idleTimeoutInput, value); }
        public RunningTaskInfo? SelectedTask { get => _selectedTask; set => SetProperty(ref _selectedTask, value); }
        public string TaskCpuThresholdInput { get => _taskCpuThresholdInput; set => SetProperty(ref _taskCpuThresholdInput, value); }
        public string TaskIdleMinutesInput { get => _taskIdleMinutesInput; set => SetProperty(ref _taskIdleMinutesInput, value); }

        public bool UseMaxDurationCap
        {
            get => _useMaxDurationCap;
            set { if (SetProperty(ref _useMaxDurationCap, value)) PersistSettings(); }
        }

        public string MaxDurationHoursInput { get => _maxDurationHoursInput; set => SetProperty(ref _maxDurationHoursInput, value); }

        public string MaxCapStatusText
        {
            get
            {
                // Empty unless a capped session is running. For example, with a deadline of 14:30
                // and the time now 13:15, remaining is 1h15m and the text reads "in 01:15:00".
                if (!IsSessionActive || _activeMaxDeadlineLocal is not { } deadline) return string.Empty;
                TimeSpan remaining = deadline - DateTime.Now;
                return $"Will {DescribeEndAction(_activeEndAction)} in {FormatCountdown(remaining)} if not finished.";
            }
        }

        public bool IsSessionActive
        {
            get => _isSessionActive;
            private set
            {
                // Dependent properties are notified only when the flag actually changes value.
                if (SetProperty(ref _isSessionActive, value))
                {
                    OnPropertyChanged(nameof(SessionButtonText));
                    OnPropertyChanged(nameof(CanEditSessionConfig));
                    NotifyHeroProperties();
                }
            }
        }

        public string SessionButtonText => IsSessionActive ? "Stop watching" : "Start watching";

        public bool CanEditSessionConfig => !IsSessionActive;

        public string SessionStatusText
        {
            get => _sessionStatusText;
            private set => SetProperty(ref _sessionStatusText, value);
        }

        public string TaskCpuText
        {
            get => _taskCpuText;
            private set => SetProperty(ref _taskCpuText, value);
        }

        /// <summary>
        /// The CPU metric appears only while a task session runs, never during a download session.
        /// </summary>
        public bool ShowTaskCpuMetric =>
            IsSessionActive && _activeSessionCondition == StayAwakeCondition.SpecificTaskFinishes;

        public bool IsIndefiniteActive
        {
            get => _isIndefiniteActive;
            private set
            {
                // A hold change also re-evaluates the countdown timer, because
                // IndefiniteStatusText shows elapsed time that needs refreshing.
                if (SetProperty(ref _isIndefiniteActive, value))
                {
                    OnPropertyChanged(nameof(IndefiniteButtonText));
                    OnPropertyChanged(nameof(IndefiniteStatusText));
                    OnPropertyChanged(nameof(CanChangeMode));
                    NotifyHeroProperties();
                    UpdateCountdownTimerState();
                }
            }
        }

        public string IndefiniteButtonText => IsIndefiniteActive ? "Release hold" : "Start holding";
        public string IndefiniteStatusText
        {
            get
            {
                // Example: a hold started at 09:05, shown at 10:17:30, reads "Holding awake since
                // 09:05 (1h 12m)".
                if (IsIndefiniteActive && _indefiniteStartedAtLocal is { } since)
                {
                    return $"Holding awake since {since:HH:mm} ({FormatDuration(DateTime.Now - since)})";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Each prompt appears only in its own mode and only while that mode's action is not
        /// running.
        /// </summary>
        public bool ShowIndefinitePrompt => IsIndefiniteModeSelected && !IsIndefiniteActive;
        public bool ShowStayAwakePrompt => IsStayAwakeModeSelected && !IsSessionActive;
        public bool ShowPowerTimerPrompt => IsPowerTimerModeSelected && !IsPowerCountdownVisible;

        /// <summary>
        /// On start, the start time is recorded before the flag is set, because the flag's setter
        /// notifies IndefiniteStatusText, which needs the time. Release clears the engine override.
        /// Both paths persist, and the hold itself is stored only when RememberIndefiniteHold is
        /// on.
        /// </summary>
        private void ToggleIndefiniteHold()
        {
            try
            {
                if (IsIndefiniteActive)
                {
                    IsIndefiniteActive = false;
                    _indefiniteStartedAtLocal = null;
                    _engine.ClearKeepAwakeOverride();
                    SetLastActionMessage("Indefinite hold released");
                }
                else
                {
                    _indefiniteStartedAtLocal = DateTime.Now;
                    IsIndefiniteActive = true;
                    _engine.SetKeepAwakeIndefinitely(true);
                    SetLastActionMessage("Holding awake indefinitely");
                }
                PersistSettings();
            }
            catch (Exception ex)
            {
                // Any failure from the engine or from persisting is shown as a warning rather than
                // thrown to the command.
                Warn($"Unable to change the hold: {ex.Message}");
            }
        }

        // ---------------- Power timer ----------------

        public ScheduledPowerAction SelectedPowerAction { get => _selectedPowerAction; set => SetProperty(ref _selectedPowerAction, value); }
        public string PowerAfterMinutesInput { get => _powerAfterMinutesInput; set => SetProperty(ref _powerAfterMinutesInput, value); }

        /// <summary>
        /// The paused state lives only in this class; the scheduler knows nothing about it.
        /// </summary>
        public bool IsPowerPaused => _powerPausedRemaining.HasValue;
        public string PowerPauseButtonText => IsPowerPaused ? "Resume" : "Pause";

        public string PowerOverlayCaption
        {
            get
            {
                if (IsPowerPaused) return "TIMER PAUSED";
                // The default arm covers a null action, meaning nothing is scheduled, and any
                // other value.
                return _powerActionScheduler.ScheduledAction switch
                {
                    ScheduledPowerAction.Sleep => "SLEEPING IN",
                    ScheduledPowerAction.Hibernate => "HIBERNATING IN",
                    ScheduledPowerAction.ShutDown => "SHUTTING DOWN IN",
                    _ => "POWERING DOWN IN",
                };
            }
        }

        public string PowerCountdownText
        {
            get
            {
                // While paused, this shows the frozen remaining time. With a live timer it counts
                // down to the scheduled time, and with neither it shows "--:--".
                if (_powerPausedRemaining is { } remaining) return FormatCountdown(remaining);
                if (_powerActionScheduler.ScheduledAtLocal is not { } at) return "--:--";
                return FormatCountdown(at - DateTime.Now);
            }
        }

        public string PowerOverlayDetail
        {
            get
            {
                if (IsPowerPaused)
                {
                    // Falls back to the word "Action" when no paused action is recorded.
                    return $"{(_powerPausedAction?.ToDisplayText() ?? "Action")} on hold — resume to continue.";
                }
                if (_powerActionScheduler.ScheduledAction is { } action
                    && _powerActionScheduler.ScheduledAtLocal is { } at)
                {
                    return $"{action.ToDisplayText()} {FormatLocalDateTime(at)}";
                }
                return string.Empty;
            }
        }

        // Visual state follows the business flow instead of any individual status color.
        public string VisualStateKey
        {
            // Session states win over everything else. A task session always shows FORCED because
            // it holds through the keep-awake override. A download session maps the engine's
            // ACTIVE to ACTIVE and any other state to IDLE.
            get
            {
                if (IsSessionActive)
                {
                    if (_activeSessionCondition == StayAwakeCondition.SpecificTaskFinishes) return "FORCED";
                    return _engineStateText == "ACTIVE" ? "ACTIVE" : "IDLE";
                }
                // Outside a session, an indefinite hold or a visible power countdown means the PC
                // is being held.
                if (IsIndefiniteActive || IsPowerCountdownVisible) return "FORCED";
                return "OFF";
            }
        }

        /// <summary>
        /// Follows the same priority order as VisualStateKey: session, then hold, then countdown.
        /// </summary>
        public string StatusIndicatorText
        {
            get
            {
                if (IsSessionActive)
                {
                    if (_activeSessionCondition == StayAwakeCondition.SpecificTaskFinishes) return "WATCHING TASK";
                    return _engineStateText == "ACTIVE" ? "DOWNLOADING" : "WAITING";
                }
                if (IsIndefiniteActive) return "HELD AWAKE";
                if (IsPowerCountdownVisible) return IsPowerPaused ? "TIMER PAUSED" : "COUNTDOWN";
                return "READY";
            }
        }

        public string StatusDescription
        {
            get
            {
                if (IsSessionActive)
                {
                    if (_activeSessionCondition == StayAwakeCondition.SpecificTaskFinishes)
                    {
                        // The CPU threshold is formatted with at most one decimal, so 5 shows as
                        // "5%" and 2.5 as "2.5%".
                        return
                            $"Holding the PC awake while “{_activeTaskName}” works. " +
                            $"When it exits or stays under {_activeCpuThresholdPercent:0.#}% CPU for {_activeTaskIdleMinutes} min, Smart Awake will {DescribeEndAction(_activeEndAction)}.";
                    }
                    // Threshold and idle minutes come from the session snapshot, not from the
                    // inputs that may since have changed.
                    return
                        $"Holding the PC awake while downloads run. When traffic stays below {_activeThresholdKbps:0.#} KB/s " +
                        $"for {_activeIdleTimeoutMinutes} min, Smart Awake will {DescribeEndAction(_activeEndAction)}.";
                }
                if (IsIndefiniteActive) return "Holding the PC awake indefinitely. Turn the hold off whenever you're done.";
                if (IsPowerCountdownVisible)
                {
                    return IsPowerPaused
                        ? "The power timer is paused. Resume it to continue the countdown."
                        : "The PC is held awake until the timer fires.";
                }
                return "Nothing is armed. Choose what to wait for and press Start, or arm the power timer.";
            }
        }

        /// <summary>
        /// Formatting is delegated to the detector's static helper, working on the last engine
        /// speed.
        /// </summary>
        public string FormattedSpeed => NetworkActivityDetector.FormatSpeed(_downloadSpeed);
        public string IdleTime { get => _idleTime; private set => SetProperty(ref _idleTime, value); }
        public bool IsAwake
        {
            get => _isAwake;
            private set { if (SetProperty(ref _isAwake, value)) OnPropertyChanged(nameof(ProtectionSummary)); }
        }
        public string ProtectionSummary => IsAwake ? "Sleep prevention is ON" : "Sleep prevention is OFF";

        /// <summary>
        /// Recomputed whenever the mode, the display mode or the mouse mover changes. The setters
        /// that cause this notify it.
        /// </summary>
        public string ConfigSummaryText =>
            $"{DescribeMainMode(_selectedMainMode)}" +
            $"   ·   {SelectedDisplayBehaviorMode.ToDisplayText()}" +
            $"   ·   Mouse mover {(MouseSimRunning ? "ON" : "OFF")}";

        public string LastActionMessage { get => _lastActionMessage; private set => SetProperty(ref _lastActionMessage, value); }

        // ---------------- Mouse mover ----------------

        public string MouseSimMinInput { get => _mouseSimMinInput; set => SetProperty(ref _mouseSimMinInput, value); }
        public string MouseSimMaxInput { get => _mouseSimMaxInput; set => SetProperty(ref _mouseSimMaxInput, value); }

        /// <summary>
        /// Notifies the button, status and summary texts that depend on the flag.
        /// </summary>
        public bool MouseSimRunning
        {
            get => _mouseSimRunning;
            private set
            {
                if (SetProperty(ref _mouseSimRunning, value))
                {
                    OnPropertyChanged(nameof(MouseSimButtonText));
                    OnPropertyChanged(nameof(MouseSimStatusText));
                    OnPropertyChanged(nameof(ConfigSummaryText));
                }
            }
        }

        public string MouseSimButtonText => MouseSimRunning ? "Stop" : "Start";
        public string MouseSimStatusText => MouseSimRunning ? "Running" : "Stopped";

        // ---------------- Stop-mouse shortcut ----------------

        public uint StopMouseHotkeyModifiers => _stopMouseHotkeyModifiers;
        public uint StopMouseHotkeyVirtualKey => _stopMouseHotkeyVirtualKey;
        /// <summary>
        /// Built from the stored modifier and key pair each time it is read.
        /// </summary>
        public string StopMouseHotkeyText => HotkeyUtil.Format(_stopMouseHotkeyModifiers, _stopMouseHotkeyVirtualKey);

        public bool IsCapturingHotkey
        {
            get => _isCapturingHotkey;
            set { if (SetProperty(ref _isCapturingHotkey, value)) OnPropertyChanged(nameof(ChangeHotkeyButtonText)); }
        }

        public string ChangeHotkeyButtonText => IsCapturingHotkey ? "Press a shortcut… (Esc to cancel)" : "Change shortcut";

        /// <summary>
        /// Does nothing for the same pair, so nothing is saved and no change event fires. Otherwise
        /// the text is notified, then the host is told through HotkeyChanged, then the change is
        /// persisted.
        /// </summary>
        public void SetStopMouseHotkey(uint modifiers, uint virtualKey)
        {
            if (_stopMouseHotkeyModifiers == modifiers && _stopMouseHotkeyVirtualKey == virtualKey) return;
            _stopMouseHotkeyModifiers = modifiers;
            _stopMouseHotkeyVirtualKey = virtualKey;
            OnPropertyChanged(nameof(StopMouseHotkeyText));
            HotkeyChanged?.Invoke(this, EventArgs.Empty);
            PersistSettings();
            SetLastActionMessage("Stop-mouse shortcut set to " + StopMouseHotkeyText);
        }

        // ---------------- Settings sheet ----------------

        public bool IsSettingsOpen
        {
            get => _isSettingsOpen;
            set => SetProperty(ref _isSettingsOpen, value);
        }

        public DisplayBehaviorMode SelectedDisplayBehaviorMode
        {
            get => _selectedDisplayBehaviorMode;
            set
            {
                // An unchanged value stops here before any engine call.
                if (!SetProperty(ref _selectedDisplayBehaviorMode, value)) return;
                OnPropertyChanged(nameof(DisplayBehaviorModeDescription));
                OnPropertyChanged(nameof(ConfigSummaryText));
                // Programmatic assignments stop here. The two notifications above still fire, so
                // the view updates anyway.
                if (_suppressDisplayModeUpdate) return;
                try
                {
                    _engine.SetDisplayBehaviorMode(value);
                    SetLastActionMessage("Screen behavior set to: " + value.ToDisplayText());
                    PersistSettings();

                    // The warning appears only when the no-lock mode is chosen on a PC that the
                    // capability check rejects. The mode is still applied and persisted first.
                    if (value == DisplayBehaviorMode.TurnScreenOffNoLock
                        && !ScreenOffCapability.CanPowerOffWithoutLock)
                    {
                        WarningRequested?.Invoke(
                            "True screen power-off is not supported on this PC. " +
                            ScreenOffCapability.UnsupportedReason +
                            "\n\nSmart Awake will black out the screen instead — same effect, but Windows never locks. " +
                            "Press any key or move the mouse to bring the screen back.\n\n" +
                            "To enable true power-off, set Settings > Accounts > Sign-in options > " +
                            "“If you've been away, when should Windows require you to sign in again?” to Never.");
                    }
                }
                catch (Exception ex)
                {
                    // On failure, the selection is reloaded from the engine with updates
                    // suppressed, so the picker shows the mode the engine actually uses.
                    Warn($"Unable to change screen behavior: {ex.Message}");
                    SyncDisplayBehaviorModeFromEngine();
                }
            }
        }

        /// <summary>
        /// The description changes for the no-lock mode only when true power-off is unavailable.
        /// Every other case uses the mode's own description.
        /// </summary>
        public string DisplayBehaviorModeDescription =>
            SelectedDisplayBehaviorMode == DisplayBehaviorMode.TurnScreenOffNoLock
            && !ScreenOffCapability.CanPowerOffWithoutLock
                ? "This PC can't power the screen off without locking, so a black overlay is used instead. Press any key to bring it back."
                : SelectedDisplayBehaviorMode.ToDescription();

        /// <summary>
        /// The setter writes the startup entry, reads back the real state and assigns it to itself
        /// with _suppressStartupUpdate set. That nested assignment updates the field and notifies,
        /// but it returns before SetEnabled. Example: if SetEnabled(true) succeeds but IsEnabled
        /// reports false, the checkbox flips back to false.
        /// </summary>
        public bool StartWithWindows
        {
            get => _startWithWindows;
            set
            {
                if (!SetProperty(ref _startWithWindows, value)) return;
                if (_suppressStartupUpdate) return;
                try
                {
                    _startupManager.SetEnabled(value);
                    _suppressStartupUpdate = true;
                    try
                    {
                        StartWithWindows = _startupManager.IsEnabled();
                    }
                    finally
                    {
                        _suppressStartupUpdate = false;
                    }
                    SetLastActionMessage(StartWithWindows ? "Startup with Windows enabled" : "Startup with Windows disabled");
                    PersistSettings();
                }
                catch (Exception ex)
                {
                    // On failure, the same read-back restores the checkbox to the real startup
                    // state, and nothing is persisted.
                    Warn($"Unable to update startup setting: {ex.Message}");
                    _suppressStartupUpdate = true;
                    try
                    {
                        StartWithWindows = _startupManager.IsEnabled();
                    }
                    finally
                    {
                        _suppressStartupUpdate = false;
                    }
                }
            }
        }

        public bool ShowWindowOnStart
        {
            get => _showWindowOnStart;
            // Setting this directly leaves the maximized flag untouched. SetStartupMode changes
            // both flags together.
            set { if (SetProperty(ref _showWindowOnStart, value)) PersistSettings(); }
        }

        /// <summary>
        /// Read-only; it is changed only through the startup-mode radio setters.
        /// </summary>
        public bool OpenMaximizedOnStart => _openMaximizedOnStart;

        /// <summary>
        /// Three radio flags derived from two booleans. Minimized covers any state with the window
        /// hidden, whatever the maximized flag holds.
        /// </summary>
        public bool IsStartupModeWindow
        {
            get => _showWindowOnStart && !_openMaximizedOnStart;
            set { if (value) SetStartupMode(showWindow: true, maximized: false); }
        }

        public bool IsStartupModeMaximized
        {
            get => _showWindowOnStart && _openMaximizedOnStart;
            set { if (value) SetStartupMode(showWindow: true, maximized: true); }
        }

        public bool IsStartupModeMinimized
        {
            get => !_showWindowOnStart;
            set { if (value) SetStartupMode(showWindow: false, maximized: false); }
        }

        /// <summary>
        /// Returns early when both flags already match. Otherwise all five dependent properties are
        /// notified, because one radio change flips up to three of them.
        /// </summary>
        private void SetStartupMode(bool showWindow, bool maximized)
        {
            if (_showWindowOnStart == showWindow && _openMaximizedOnStart == maximized) return;
            _showWindowOnStart = showWindow;
            _openMaximizedOnStart = maximized;
            OnPropertyChanged(nameof(ShowWindowOnStart));
            OnPropertyChanged(nameof(OpenMaximizedOnStart));
            OnPropertyChanged(nameof(IsStartupModeWindow));
            OnPropertyChanged(nameof(IsStartupModeMaximized));
            OnPropertyChanged(nameof(IsStartupModeMinimized));
            PersistSettings();
        }

        public bool RememberIndefiniteHold
        {
            get => _rememberIndefiniteHold;
            // Persisted at once. The hold itself is saved only while this is on and a hold is
            // active.
            set { if (SetProperty(ref _rememberIndefiniteHold, value)) PersistSettings(); }
        }

        public string PollIntervalInput { get => _pollIntervalInput; set => SetProperty(ref _pollIntervalInput, value); }
        /// <summary>
        /// Raw text, parsed and range-checked only in ApplyAdvancedSettings.
        /// </summary>
        public string CooldownInput { get => _cooldownInput; set => SetProperty(ref _cooldownInput, value); }

        // ---------------- Wake timer ----------------

        public DateTime WakeScheduleDate { get => _wakeScheduleDate; set => SetProperty(ref _wakeScheduleDate, value); }
        public string WakeScheduleTime { get => _wakeScheduleTime; set => SetProperty(ref _wakeScheduleTime, value); }
        public string WakeScheduleText { get => _wakeScheduleText; private set => SetProperty(ref _wakeScheduleText, value); }
        /// <summary>
        /// False when the wake scheduler could not be created in the constructor.
        /// </summary>
        public bool WakeSchedulerAvailable => _wakeScheduler is not null;

        // ---------------- Lifecycle ----------------

        public async Task ShutdownAsync()
        {
            // The lock covers only creating and reading the task. Awaiting happens outside it, so
            // a second caller is not blocked on the lock while teardown runs.
            Task shutdownTask;
            lock (_sync)
            {
                _shutdownTask ??= ShutdownCoreAsync();
                shutdownTask = _shutdownTask;
            }
            await shutdownTask.ConfigureAwait(false);
        }

        public void Dispose()
        {
            try
            {
                // Waits at most five seconds. On timeout, Wait returns false and teardown carries
                // on without being awaited. Failures inside the teardown come back wrapped in an
                // AggregateException. The teardown's awaits do not resume on the UI thread, so
                // blocking it here does not hold them up.
                ShutdownAsync().Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException ex)
            {
                // Logs the first inner failure when there is one, otherwise the aggregate's own
                // message.
                Console.WriteLine($"[MainViewModel] Dispose error: {ex.InnerException?.Message ?? ex.Message}");
            }
        }

        /// <summary>
        /// Teardown order: stop the timer on the UI thread, detach every handler so no late
        /// callback reaches disposed services, and cancel the token. Then wait for the engine to
        /// stop, with any failure logged and swallowed so disposal still happens. Services are
        /// disposed after that, and the token source goes last because the engine was started with
        /// its token.
        /// </summary>
        private async Task ShutdownCoreAsync()
        {
            // Goes through RunOnUi because this method can continue on a thread-pool thread, and
            // the timer belongs to the dispatcher.
            RunOnUi(_countdownTimer.Stop);
            _engine.StatusChanged -= OnEngineStatusChanged;
            _powerActionScheduler.ScheduleChanged -= OnScheduleChanged;
            _taskMonitor.ProgressChanged -= OnTaskMonitorProgress;
            _taskMonitor.Completed -= OnTaskMonitorCompleted;
            if (_wakeScheduler is not null) _wakeScheduler.ScheduleChanged -= OnScheduleChanged;

            // Cancellation comes before the wait, so WaitForStopAsync is awaited after the
            // engine's token is already cancelled.
            _cts.Cancel();
            try
            {
                await _engine.WaitForStopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainViewModel] Shutdown warning: {ex.Message}");
            }

            _taskMonitor.Dispose();
            _mouseSimulator.Dispose();
            _powerActionScheduler.Dispose();
            _wakeScheduler?.Dispose();
            _engine.Dispose();
            _cts.Dispose();
        }

        // ---------------- Actions ----------------

        private void StartStopSession()
        {
            // The button toggles. A running session is stopped by hand here, and no end action
            // runs.
            if (IsSessionActive)
            {
                StopSession("Session stopped");
                return;
            }

            try
            {
                // Any condition other than downloads starts a task session.
                switch (_selectedCondition)
                {
                    case StayAwakeCondition.DownloadsFinish:
                        StartDownloadSession();
                        break;
                    default:
                        StartTaskSession();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Parse and range errors thrown by the start methods end up here as a warning.
                // They are thrown before any state changes.
                Warn(ex.Message);
            }
        }

        private void StartDownloadSession()
        {
            // Ranges are 1 to 50000 KB/s and 1 to 1440 minutes. All fields are checked before the
            // confirmation and before any state change, so a bad field or a declined dialog leaves
            // nothing half started.
            double threshold = ParseDouble(ThresholdKbpsInput, "Threshold (KB/s)", 1, 50_000);
            int idle = ParseInt(IdleTimeoutInput, "Idle timeout (min)", 1, 1440);
            TimeSpan? cap = ResolveMaxDuration();

            if (!ConfirmEndAction(SelectedEndAction)) return;

            // The record's with-expression copies the engine's options and replaces only threshold
            // and idle timeout, so poll interval and cooldown survive.
            SmartAwakeBehaviorOptions current = _engine.GetBehaviorOptions();
            SmartAwakeBehaviorOptions sessionOptions = current with
            {
                DownloadThresholdKbps = threshold,
                IdleTimeoutMinutes = idle,
            };
            _engine.UpdateBehaviorOptions(sessionOptions);

            // Snapshot fields are set before IsSessionActive, because its setter notifies hero
            // properties that read them.
            _activeSessionCondition = StayAwakeCondition.DownloadsFinish;
            _activeEndAction = SelectedEndAction;
            _activeThresholdKbps = threshold;
            _activeIdleTimeoutMinutes = idle;
            ArmMaxDurationCap(cap);
            IsSessionActive = true;
            // Download sessions rely on the engine's smart detection. Completion is detected later
            // in ApplyStatus, from the engine's idle reports.
            _engine.SetSmartMode(true);
            // Example: threshold 100 and idle 3 read "Waiting for downloads to drop below 100 KB/s
            // for 3 min."
            SessionStatusText = $"Waiting for downloads to drop below {threshold:0.#} KB/s for {idle} min.";
            SetLastActionMessage("Watching downloads");
            PersistSettings();
        }

        private void StartTaskSession()
        {
            // Without a selected task nothing starts, and the user is told to refresh the list.
            if (SelectedTask is not { } task)
            {
                Warn("Pick a running task to watch first (use Refresh to update the list).");
                return;
            }

            // CPU threshold ranges from 0.1 to 100 percent and idle time from 1 to 1440 minutes,
            // both validated before the confirmation.
            double cpuThreshold = ParseDouble(TaskCpuThresholdInput, "CPU idle threshold (%)", 0.1, 100);
            int idleMinutes = ParseInt(TaskIdleMinutesInput, "Idle for (min)", 1, 1440);
            TimeSpan? cap = ResolveMaxDuration();

            if (!ConfirmEndAction(SelectedEndAction)) return;

            _activeSessionCondition = StayAwakeCondition.SpecificTaskFinishes;
            _activeEndAction = SelectedEndAction;
            _activeTaskName = task.ProcessName;
            _activeCpuThresholdPercent = cpuThreshold;
            _activeTaskIdleMinutes = idleMinutes;
            ArmMaxDurationCap(cap);
            IsSessionActive = true;
            TaskCpuText = "--";
            // Task sessions hold the PC through the indefinite override instead of smart mode. The
            // monitor then decides when the task is done and raises Completed.
            _engine.SetKeepAwakeIndefinitely(true);
            _taskMonitor.Start(task, cpuThreshold, TimeSpan.FromMinutes(idleMinutes));
            SessionStatusText = $"Watching “{task.ProcessName}” (PID {task.ProcessId}).";
            SetLastActionMessage($"Watching task: {task.ProcessName}");
            PersistSettings();
        }

        /// <summary>
        /// Manual stop. It releases the holds like CompleteSession does, but it never runs the end
        /// action.
        /// </summary>
        private void StopSession(string message)
        {
            IsSessionActive = false;
            ReleaseSessionHolds();
            SessionStatusText = string.Empty;
            TaskCpuText = "--";
            SetLastActionMessage(message);
            NotifyHeroProperties();
            PersistSettings();
        }

        /// <summary>
        /// Tears down everything a watch session persists: monitor, detection mode, the indefinite
        /// hold it used, and the cap clock. Never triggers a power action by itself.
        /// </summary>
        private void ReleaseSessionHolds()
        {
            _taskMonitor.Stop();
            // Smart mode and the override are both cleared, whichever one the session used.
            _engine.SetSmartMode(false);
            _engine.SetKeepAwakeIndefinitely(false);
            _activeMaxDeadlineLocal = null;
            UpdateCountdownTimerState();
        }

        /// <summary>
        /// Example: a 1.5-hour cap armed at 10:00 gives a deadline of 11:30. A null cap clears the
        /// deadline. The timer state is re-evaluated because a deadline needs ticks.
        /// </summary>
        private void ArmMaxDurationCap(TimeSpan? cap)
        {
            _activeMaxDeadlineLocal = cap is { } value ? DateTime.Now + value : null;
            UpdateCountdownTimerState();
        }

        /// <summary>
        /// A watch session finished on its own. Releases the holds first (so nothing races the
        /// end action), then — if configured — runs sleep/hibernate/shutdown on a background thread.
        /// </summary>
        private void CompleteSession(string reason)
        {
            // The guard makes completion run once. A later trigger, such as the cap and the
            // monitor firing close together, finds the session already ended and does nothing.
            if (!IsSessionActive) return;

            // The end action is read before ReleaseSessionHolds and the flag change, while the
            // session snapshot is still current.
            SessionEndAction action = _activeEndAction;
            IsSessionActive = false;
            ReleaseSessionHolds();
            SessionStatusText = string.Empty;
            TaskCpuText = "--";
            NotifyHeroProperties();

            // When the end action maps to no scheduled power action, the session just ends and the
            // engine's holds stay released.
            if (action.ToScheduledAction() is not { } execute)
            {
                SetLastActionMessage($"{reason} — the PC may sleep naturally now");
                PersistSettings();
                return;
            }

            SetLastActionMessage($"{reason} — running: {execute.ToDisplayText()}");
            PersistSettings();

            // The power action runs on a thread-pool thread so the UI thread is not blocked. Any
            // failure is marshalled back to the UI thread and shown as a warning.
            _ = Task.Run(() =>
            {
                try
                {
                    PowerActionScheduler.ExecuteNow(execute);
                }
                catch (Exception ex)
                {
                    RunOnUi(() => Warn($"End action failed: {ex.Message}"));
                }
            });
        }

        /// <summary>
        /// Safety net against a session that never finishes on its own — a hung download client
        /// or a task that never exits. Returns null when the cap is off (truly unlimited).
        /// </summary>
        private TimeSpan? ResolveMaxDuration()
        {
            // With the cap switched on, the input must hold 0.05 to 168 hours, which is three
            // minutes to one week.
            if (!UseMaxDurationCap) return null;
            double hours = ParseDouble(MaxDurationHoursInput, "Force action after (hours)", 0.05, 168);
            return TimeSpan.FromHours(hours);
        }

        private bool ConfirmEndAction(SessionEndAction action)
        {
            // Only hibernate and shutdown ask for confirmation. Sleep and letting the PC sleep go
            // ahead without asking.
            bool destructive = action is SessionEndAction.Hibernate or SessionEndAction.ShutDown;
            if (!destructive) return true;

            string message =
                $"When this finishes, Smart Awake will {DescribeEndAction(action)} — this can interrupt unsaved work.\n\nContinue?";
            // Without a handler wired up, the session starts as if confirmed.
            return ConfirmSessionEndRequested?.Invoke(message) ?? true;
        }

        /// <summary>
        /// Release every activity this app holds AND cancel any armed power timer (running or
        /// paused) so the machine can sleep normally.
        /// </summary>
        public void StopAllActivity()
        {
            // Order: session, then hold, then the power timer, then the mouse mover, followed by
            // one save. The hold release mirrors ToggleIndefiniteHold but sets no message of its
            // own.
            if (IsSessionActive) StopSession("Session stopped");
            if (IsIndefiniteActive)
            {
                IsIndefiniteActive = false;
                _indefiniteStartedAtLocal = null;
                _engine.ClearKeepAwakeOverride();
            }
            // CancelPowerAction also clears a paused countdown, but only if
            // IsPowerCountdownVisible reports it.
            if (IsPowerCountdownVisible) CancelPowerAction();
            if (_mouseSimulator.IsRunning)
            {
                _mouseSimulator.Stop();
                MouseSimRunning = false;
            }

            PersistSettings();
            SetLastActionMessage("Everything stopped");
        }

        /// <summary>
        /// Repopulates the task picker with currently running user processes, preserving the
        /// user's selection when the same process is still running.
        /// </summary>
        public void RefreshRunningTasks()
        {
            // Any failure while listing processes becomes a warning, and the existing list may
            // already be cleared by then.
            try
            {
                // The previous selection is remembered by process ID, so a new process with the
                // same name is not matched.
                int? previouslySelectedPid = SelectedTask?.ProcessId;
                IReadOnlyList<RunningTaskInfo> tasks = ProcessActivityMonitor.GetRunningTasks();

                RunningTasks.Clear();
                foreach (RunningTaskInfo task in tasks)
                {
                    RunningTasks.Add(task);
                }

                // If the previous process is gone or nothing was selected, the first entry is
                // used. An empty list gives null.
                RunningTaskInfo? selected = previouslySelectedPid is { } pid
                    ? RunningTasks.FirstOrDefault(t => t.ProcessId == pid)
                    : RunningTasks.FirstOrDefault();
                selected ??= RunningTasks.FirstOrDefault();
                SelectedTask = selected;
            }
            catch (Exception ex)
            {
                Warn($"Unable to list running tasks: {ex.Message}");
            }
        }

        // ---------------- Engine + monitor events ----------------

        private void OnEngineStatusChanged(object? sender, SmartAwakeStatus status)
        {
            // Engine callbacks may come from a background thread, so the status is applied on the
            // UI thread.
            RunOnUi(() => ApplyStatus(status));
        }

        /// <summary>
        /// Copies telemetry into bindable state first, then checks whether a download session has
        /// finished, then refreshes texts and the timer.
        /// </summary>
        private void ApplyStatus(SmartAwakeStatus status)
        {
            _engineStateText = status.StateText;
            _downloadSpeed = status.SpeedBytesPerSecond;
            OnPropertyChanged(nameof(FormattedSpeed));
            IdleTime = FormatDuration(status.IdleDuration);
            IsAwake = status.IsAwake;

            // A download session completes only when every test holds: smart mode on, engine not
            // awake, state IDLE, and idle time at least the timeout. Example: a 3-minute timeout
            // with IdleDuration at 3:05 completes; at 2:55 it waits.
            if (IsSessionActive
                && _activeSessionCondition == StayAwakeCondition.DownloadsFinish
                && status.SmartModeEnabled
                && !status.IsAwake
                && status.StateText == "IDLE"
                && status.IdleDuration >= TimeSpan.FromMinutes(_activeIdleTimeoutMinutes))
            {
                CompleteSession($"Downloads idle for {_activeIdleTimeoutMinutes} min");
                // Returns straight after completion, because CompleteSession already refreshes the
                // hero properties and the timer state.
                return;
            }

            if (IsSessionActive && _activeSessionCondition == StayAwakeCondition.DownloadsFinish)
            {
                // Example: idle 1m 20s with a 3-minute timeout reads "Below threshold — idle 1m
                // 20s of 3 min."
                SessionStatusText = status.StateText == "ACTIVE"
                    ? $"Downloading at {status.SpeedText}."
                    : $"Below threshold — idle {FormatDuration(status.IdleDuration)} of {_activeIdleTimeoutMinutes} min.";
            }

            NotifyHeroProperties();
            UpdateCountdownTimerState();
        }

        private void OnTaskMonitorProgress(object? sender, TaskMonitorProgress progress)
        {
            RunOnUi(() =>
            {
                // Progress arriving after a stop, or while a download session runs, is ignored.
                if (!IsSessionActive || _activeSessionCondition != StayAwakeCondition.SpecificTaskFinishes) return;

                // If CPU usage cannot be read, only process exit can end the session, and the
                // texts say so.
                if (!progress.CpuAvailable)
                {
                    TaskCpuText = "n/a";
                    SessionStatusText = $"Watching “{_activeTaskName}” — CPU not readable, waiting for it to exit.";
                    return;
                }

                TaskCpuText = $"{progress.CpuPercent:0.0}%";
                // An IdleFor of zero means the task is busy. Any positive value shows progress
                // toward the idle limit.
                SessionStatusText = progress.IdleFor > TimeSpan.Zero
                    ? $"“{_activeTaskName}” at {progress.CpuPercent:0.0}% CPU — idle {FormatDuration(progress.IdleFor)} of {_activeTaskIdleMinutes} min."
                    : $"“{_activeTaskName}” is busy at {progress.CpuPercent:0.0}% CPU.";
            });
        }

        private void OnTaskMonitorCompleted(object? sender, TaskMonitorCompletion completion)
        {
            RunOnUi(() =>
            {
                // Any reason other than ProcessExited is reported as the idle limit being reached.
                string reason = completion.Reason == TaskMonitorCompletionReason.ProcessExited
                    ? $"Task '{completion.ProcessName}' exited"
                    : $"Task '{completion.ProcessName}' idle for {_activeTaskIdleMinutes} min";
                // CompleteSession ignores the completion if the session has already ended or was
                // stopped.
                CompleteSession(reason);
            });
        }

        /// <summary>
        /// Shared by both schedulers. It refreshes the schedule texts and saves, on the UI thread.
        /// </summary>
        private void OnScheduleChanged(object? sender, EventArgs e)
        {
            RunOnUi(() =>
            {
                RefreshSchedules();
                PersistSettings();
            });
        }

        // ---------------- Power timer ----------------

        private void SchedulePowerAfter()
        {
            try
            {
                // Minutes range from 1 to 10080, which is one week. Example: 30 at 14:00 targets
                // 14:30.
                int minutes = ParseInt(PowerAfterMinutesInput, "Timer (min)", 1, 10080);
                DateTime targetTime = DateTime.Now.AddMinutes(minutes);

                // The system will sleep/hibernate/shut down at targetTime no matter what, so confirm
                // first and cancel the whole operation if the user backs out.
                if (ConfirmPowerActionRequested?.Invoke(SelectedPowerAction, targetTime) == false) return;

                // Reached when the handler returned true or none is wired, because the check above
                // stops only on an explicit false. Any paused countdown is dropped so the new
                // timer replaces it.
                ClearPowerPause();
                _powerActionScheduler.ScheduleAfter(SelectedPowerAction, TimeSpan.FromMinutes(minutes));
                // Keep the machine awake until the timer fires, then hand power back to Windows.
                _engine.SetKeepAwakeFor(TimeSpan.FromMinutes(minutes));
                // Refreshes the overlay texts and starts the countdown updates for the new timer.
                RefreshSchedules();
                PersistSettings();
                SetLastActionMessage($"{SelectedPowerAction.ToDisplayText()} in {minutes} minute(s)");
            }
            catch (Exception ex)
            {
                Warn($"Unable to arm the power timer: {ex.Message}");
            }
        }

        /// <summary>
        /// Cancels a live or paused timer and releases the engine override that the timer set.
        /// </summary>
        private void CancelPowerAction()
        {
            try
            {
                ClearPowerPause();
                _powerActionScheduler.Cancel();
                _engine.ClearKeepAwakeOverride();
                RefreshSchedules();
                PersistSettings();
                SetLastActionMessage("Power timer canceled");
            }
            catch (Exception ex)
            {
                Warn($"Unable to cancel the power timer: {ex.Message}");
            }
        }

        private void PauseResumePower()
        {
            try
            {
                // Resuming needs both paused values. Otherwise the else branch checks for a live
                // timer to pause.
                if (_powerPausedRemaining is { } remaining && _powerPausedAction is { } action)
                {
                    // Resume a paused countdown: re-arm with the remaining time and keep holding.
                    ClearPowerPause();
                    _powerActionScheduler.ScheduleAfter(action, remaining);
                    // The keep-awake window is re-armed for the same remaining time as the timer.
                    _engine.SetKeepAwakeFor(remaining);
                    SetLastActionMessage($"{action.ToDisplayText()} countdown resumed");
                }
                else if (_powerActionScheduler.ScheduledAction is { } running
                         && _powerActionScheduler.ScheduledAtLocal is { } runningAt)
                {
                    // Example: due at 15:00 and paused at 14:42:10 stores 17:50. On resume, the
                    // timer is re-armed to fire 17:50 later.
                    TimeSpan left = runningAt - DateTime.Now;
                    // A timer already due is not paused, and the method returns without refreshing
                    // or saving.
                    if (left <= TimeSpan.Zero) return;

                    // Cancel the live timer at that exact moment so it can be resumed later.
                    _powerPausedRemaining = left;
                    // The live timer is cancelled right after the remaining time is captured, and
                    // the engine override is released for the pause.
                    _powerPausedAction = running;
                    _powerActionScheduler.Cancel();
                    _engine.ClearKeepAwakeOverride();
                    SetLastActionMessage($"{running.ToDisplayText()} countdown paused");
                }

                // Runs after either branch. It also runs when nothing was armed or paused, and
                // then it just refreshes and saves.
                RefreshSchedules();
                PersistSettings();
            }
            catch (Exception ex)
            {
                Warn($"Unable to pause or resume the power timer: {ex.Message}");
            }
        }

        private void ClearPowerPause()
        {
            // Both values are cleared together; IsPowerPaused depends only on the remaining time.
            _powerPausedRemaining = null;
            _powerPausedAction = null;
        }

        // ---------------- Wake timer ----------------

        private void ScheduleWake()
        {
            // Unlike CancelWake, this tells the user when the scheduler is unavailable.
            if (_wakeScheduler is null)
            {
                Warn("Wake scheduler is unavailable on this system.");
                return;
            }

            try
            {
                // BuildDateTime rejects bad formats and past times. Its exception message appears
                // in the warning.
                DateTime target = BuildDateTime(WakeScheduleDate, WakeScheduleTime, "Wake time");
                _wakeScheduler.ScheduleWake(target);
                RefreshSchedules();
                PersistSettings();
                SetLastActionMessage($"Wake-up set for {target:yyyy-MM-dd HH:mm}");
            }
            catch (Exception ex)
            {
                Warn($"Unable to set the wake-up time: {ex.Message}");
            }
        }

        private void CancelWake()
        {
            // Returns silently when the scheduler is unavailable, since there is nothing to
            // cancel.
            if (_wakeScheduler is null) return;

            try
            {
                _wakeScheduler.CancelWake();
                RefreshSchedules();
                PersistSettings();
                SetLastActionMessage("Wake-up canceled");
            }
            catch (Exception ex)
            {
                Warn($"Unable to cancel the wake-up: {ex.Message}");
            }
        }

        // ---------------- Mouse mover ----------------

        private void ToggleMouseSimulator()
        {
            // Stopping needs no input. Starting validates both intervals first.
            if (_mouseSimulator.IsRunning)
            {
                _mouseSimulator.Stop();
                MouseSimRunning = false;
                SetLastActionMessage("Mouse mover stopped");
                return;
            }

            try
            {
                // Each interval must be 1 to 3600 seconds. Equal minimum and maximum are accepted.
                int min = ParseInt(MouseSimMinInput, "Min interval (sec)", 1, 3600);
                int max = ParseInt(MouseSimMaxInput, "Max interval (sec)", 1, 3600);
                if (max < min)
                {
                    Warn("Max interval must be >= min interval.");
                    return;
                }

                _mouseSimulator.Start(min, max);
                MouseSimRunning = true;
                PersistSettings();
                SetLastActionMessage($"Mouse mover started ({min}-{max}s)");
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
            }
        }

        private void ApplyAdvancedSettings()
        {
            try
            {
                // Poll interval ranges from 2 to 60 seconds and cooldown from 0 to 300 seconds.
                int poll = ParseInt(PollIntervalInput, "Poll interval (sec)", 2, 60);
                int cooldown = ParseInt(CooldownInput, "Cooldown (sec)", 0, 300);

                SmartAwakeBehaviorOptions nextOptions = _engine.GetBehaviorOptions() with
                {
                    PollIntervalSeconds = poll,
                    DisableCooldownSeconds = cooldown
                };

                _engine.UpdateBehaviorOptions(nextOptions);
                // The inputs are reloaded from the engine after the update, so they show the
                // values the engine actually holds.
                PopulateBehaviorInputs(_engine.GetBehaviorOptions());
                PersistSettings();
                SetLastActionMessage("Advanced settings applied");
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
            }
        }

        /// <summary>
        /// Stops the session and the hold and resets behaviour, inputs, mode and display mode. It
        /// leaves the power timer, the wake time, a running mouse mover, the startup entry and the
        /// startup window mode as they are.
        /// </summary>
        private void ResetToDefaults()
        {
            try
            {
                if (IsSessionActive) StopSession("Session stopped");
                if (IsIndefiniteActive)
                {
                    IsIndefiniteActive = false;
                    _indefiniteStartedAtLocal = null;
                    _engine.ClearKeepAwakeOverride();
                }

                SmartAwakeBehaviorOptions defaults = SmartAwakeBehaviorOptions.Default;
                _engine.UpdateBehaviorOptions(defaults);
                PopulateBehaviorInputs(defaults);

                // Session inputs are rewritten from the defaults with the invariant culture,
                // matching how they are parsed.
                ThresholdKbpsInput = defaults.DownloadThresholdKbps.ToString("0.##", CultureInfo.InvariantCulture);
                IdleTimeoutInput = defaults.IdleTimeoutMinutes.ToString(CultureInfo.InvariantCulture);

                // Assigned to the field with a manual notification, bypassing the setter's own
                // save.
                _rememberIndefiniteHold = false;
                OnPropertyChanged(nameof(RememberIndefiniteHold));

                // These go through their setters, so each change notifies the view and some of
                // them also persist.
                IsStayAwakeModeSelected = true;
                SelectedCondition = StayAwakeCondition.DownloadsFinish;
                SelectedEndAction = SessionEndAction.AllowSleep;
                TaskCpuThresholdInput = "5";
                TaskIdleMinutesInput = "5";
                PowerAfterMinutesInput = "30";
                MouseSimMinInput = "5";
                MouseSimMaxInput = "15";

                // The display mode is set with suppression and then pushed to the engine directly
                // below, so no warning dialog or display message appears during a reset.
                _suppressDisplayModeUpdate = true;
                try
                {
                    SelectedDisplayBehaviorMode = DisplayBehaviorMode.KeepScreenOn;
                }
                finally
                {
                    _suppressDisplayModeUpdate = false;
                }
                _engine.SetDisplayBehaviorMode(DisplayBehaviorMode.KeepScreenOn);

                PersistSettings();
                SetLastActionMessage("All settings reset to defaults");
            }
            catch (Exception ex)
            {
                Warn($"Unable to reset settings: {ex.Message}");
            }
        }

        // ---------------- Persistence ----------------

        private void LoadAndApplySettings()
        {
            // Persisting stays muted until the finally block, even if the restore fails partway.
            _isRestoringSettings = true;
            try
            {
                SmartAwakeSettings saved = _settingsStore.Load();

                // Saved behaviour values are passed straight to the engine. The inputs are then
                // filled from what the engine reports back.
                SmartAwakeBehaviorOptions restoredOptions = new(
                    DownloadThresholdKbps: saved.DownloadThresholdKbps,
                    PollIntervalSeconds: saved.PollIntervalSeconds,
                    IdleTimeoutMinutes: saved.IdleTimeoutMinutes,
                    DisableCooldownSeconds: saved.DisableCooldownSeconds);

                _engine.UpdateBehaviorOptions(restoredOptions);
                PopulateBehaviorInputs(_engine.GetBehaviorOptions());
                SmartAwakeBehaviorOptions effectiveOptions = _engine.GetBehaviorOptions();
                ThresholdKbpsInput = effectiveOptions.DownloadThresholdKbps.ToString("0.##", CultureInfo.InvariantCulture);
                IdleTimeoutInput = effectiveOptions.IdleTimeoutMinutes.ToString(CultureInfo.InvariantCulture);

                // Enum values read from disk are checked, and undefined numbers fall back to
                // defaults.
                DisplayBehaviorMode restoredDisplayMode = Enum.IsDefined<DisplayBehaviorMode>(saved.DisplayMode)
                    ? saved.DisplayMode
                    : DisplayBehaviorMode.KeepScreenOn;
                _suppressDisplayModeUpdate = true;
                try
                {
                    SelectedDisplayBehaviorMode = restoredDisplayMode;
                }
                finally
                {
                    _suppressDisplayModeUpdate = false;
                }
                // The engine gets the restored mode directly, because the suppressed setter above
                // does not push it.
                _engine.SetDisplayBehaviorMode(restoredDisplayMode);
                // Smart mode always starts off. PersistSettings stores SmartModeEnabled as false,
                // so sessions do not resume after a restart.
                _engine.SetSmartMode(false);

                // Fields are assigned directly, without notifications, and one notification for
                // every property covers them at the end.
                _selectedMainMode = Enum.IsDefined<MainMode>(saved.SelectedMainMode) ? saved.SelectedMainMode : MainMode.StayAwakeUntilCondition;
                _selectedCondition = Enum.IsDefined<StayAwakeCondition>(saved.AwakeCondition) ? saved.AwakeCondition : StayAwakeCondition.DownloadsFinish;
                _selectedEndAction = Enum.IsDefined<SessionEndAction>(saved.EndAction) ? saved.EndAction : SessionEndAction.AllowSleep;
                _taskCpuThresholdInput = saved.TaskCpuThresholdPercent.ToString("0.##", CultureInfo.InvariantCulture);
                // Saved numbers are clamped into the ranges the actions accept. Example: a saved
                // TaskIdleMinutes of 0 becomes "1", and a MaxDurationHours of 500 becomes "168".
                _taskIdleMinutesInput = Math.Clamp(saved.TaskIdleMinutes, 1, 1440).ToString(CultureInfo.InvariantCulture);
                _useMaxDurationCap = saved.UseMaxDurationCap;
                _maxDurationHoursInput = Math.Clamp(saved.MaxDurationHours, 0.05, 168).ToString("0.##", CultureInfo.InvariantCulture);
                _powerAfterMinutesInput = Math.Clamp(saved.PowerTimerMinutes, 1, 10080).ToString(CultureInfo.InvariantCulture);

                // Only wake times still in the future are re-armed.
                if (_wakeScheduler is not null && saved.WakeAtLocal is { } wake && wake > DateTime.Now)
                {
                    _wakeScheduler.ScheduleWake(wake);
                }

                // A saved timer is restored by its absolute time. Example: a timer saved for 18:00
                // and restored at 17:20 keeps the PC awake for the remaining 40 minutes.
                if (saved.PowerAction is { } action && saved.PowerActionAtLocal is { } powerAt && powerAt > DateTime.Now)
                {
                    _selectedPowerAction = action;
                    _powerActionScheduler.ScheduleAt(action, powerAt);
                    // A power timer implies the machine should stay awake until it fires.
                    _engine.SetKeepAwakeFor(powerAt - DateTime.Now);
                }

                // The saved startup choice is applied to the system if it differs, then read back
                // with the setter suppressed.
                if (_startupManager.IsEnabled() != saved.StartWithWindows)
                {
                    _startupManager.SetEnabled(saved.StartWithWindows);
                }

                _suppressStartupUpdate = true;
                try
                {
                    StartWithWindows = _startupManager.IsEnabled();
                }
                finally
                {
                    _suppressStartupUpdate = false;
                }

                _showWindowOnStart = saved.ShowWindowOnStart;
                _openMaximizedOnStart = saved.OpenMaximizedOnStart;
                _rememberIndefiniteHold = saved.RememberIndefiniteHold;
                // The mouse intervals come back as text and are validated only when the mover
                // starts.
                _mouseSimMinInput = saved.MouseSimMinSeconds.ToString();
                _mouseSimMaxInput = saved.MouseSimMaxSeconds.ToString();
                _stopMouseHotkeyModifiers = saved.StopMouseHotkeyModifiers;
                _stopMouseHotkeyVirtualKey = saved.StopMouseHotkeyVirtualKey;
                // If either part of the saved shortcut is zero, both parts go back to the default.
                if (_stopMouseHotkeyModifiers == 0 || _stopMouseHotkeyVirtualKey == 0)
                {
                    _stopMouseHotkeyModifiers = HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_ALT;
                    _stopMouseHotkeyVirtualKey = HotkeyUtil.VK_M;
                }

                // The hold resumes only when the user chose to remember it and it was active at
                // the last save. Its start time becomes the restore time.
                if (_rememberIndefiniteHold && saved.KeepAwakeIndefinitely)
                {
                    _selectedMainMode = MainMode.StayAwakeIndefinitely;
                    _indefiniteStartedAtLocal = DateTime.Now;
                    IsIndefiniteActive = true;
                    _engine.SetKeepAwakeIndefinitely(true);
                    SetLastActionMessage("Resumed indefinite hold from last session");
                }

                // An empty property name tells WPF that every property changed, which covers all
                // the fields assigned directly above.
                OnPropertyChanged(string.Empty);
            }
            catch (Exception ex)
            {
                // A failure partway through keeps whatever steps already ran. The flag is still
                // reset below.
                Warn($"Settings restore warning: {ex.Message}");
            }
            finally
            {
                _isRestoringSettings = false;
            }
        }

        /// <summary>
        /// Writes the whole settings snapshot on every call. Schedules and the startup state come
        /// from the services, display mode and options from the engine, and text inputs are
        /// reparsed with fallbacks so bad input never blocks a save.
        /// </summary>
        private void PersistSettings()
        {
            if (_isRestoringSettings) return;

            SmartAwakeBehaviorOptions options = _engine.GetBehaviorOptions();

            // Smart mode and the keep-awake-until time are never stored, and the hold is stored
            // only when it is remembered.
            SmartAwakeSettings settings = new()
            {
                SmartModeEnabled = false,
                KeepAwakeIndefinitely = _rememberIndefiniteHold && IsIndefiniteActive,
                KeepAwakeUntilLocal = null,
                WakeAtLocal = _wakeScheduler?.ScheduledWakeLocal,
                PowerAction = _powerActionScheduler.ScheduledAction,
                PowerActionAtLocal = _powerActionScheduler.ScheduledAtLocal,
                StartWithWindows = _startupManager.IsEnabled(),
                DisplayMode = _engine.GetDisplayBehaviorMode(),
                DownloadThresholdKbps = ParseOr(_thresholdKbpsInput, options.DownloadThresholdKbps),
                PollIntervalSeconds = options.PollIntervalSeconds,
                IdleTimeoutMinutes = (int)ParseOr(_idleTimeoutInput, options.IdleTimeoutMinutes),
                DisableCooldownSeconds = options.DisableCooldownSeconds,
                ShowWindowOnStart = _showWindowOnStart,
                OpenMaximizedOnStart = _openMaximizedOnStart,
                RememberIndefiniteHold = _rememberIndefiniteHold,
                MouseSimMinSeconds = int.TryParse(_mouseSimMinInput, out int simMin) ? simMin : 5,
                MouseSimMaxSeconds = int.TryParse(_mouseSimMaxInput, out int simMax) ? simMax : 15,
                StopMouseHotkeyModifiers = _stopMouseHotkeyModifiers,
                StopMouseHotkeyVirtualKey = _stopMouseHotkeyVirtualKey,
                SelectedMainMode = _selectedMainMode,
                AwakeCondition = _selectedCondition,
                EndAction = _selectedEndAction,
                TaskCpuThresholdPercent = ParseOr(_taskCpuThresholdInput, 5),
                TaskIdleMinutes = (int)ParseOr(_taskIdleMinutesInput, 5),
                PowerTimerMinutes = (int)ParseOr(_powerAfterMinutesInput, 30),
                UseMaxDurationCap = _useMaxDurationCap,
                MaxDurationHours = ParseOr(_maxDurationHoursInput, 2),
            };

            _settingsStore.Save(settings);
        }

        /// <summary>
        /// Accepts only positive numbers in the invariant culture. Example: "2.5" gives 2.5, while
        /// "0", "-1", "abc" and "2,5" all give the fallback.
        /// </summary>
        private static double ParseOr(string value, double fallback)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) && result > 0
                ? result
                : fallback;
        }

        /// <summary>
        /// Only the poll and cooldown inputs come from the options. Callers set the session inputs
        /// themselves.
        /// </summary>
        private void PopulateBehaviorInputs(SmartAwakeBehaviorOptions options)
        {
            PollIntervalInput = options.PollIntervalSeconds.ToString(CultureInfo.InvariantCulture);
            CooldownInput = options.DisableCooldownSeconds.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resets the picker to the engine's mode without pushing it back to the engine, used after
        /// a failed change.
        /// </summary>
        private void SyncDisplayBehaviorModeFromEngine()
        {
            _suppressDisplayModeUpdate = true;
            try
            {
                SelectedDisplayBehaviorMode = _engine.GetDisplayBehaviorMode();
            }
            finally
            {
                _suppressDisplayModeUpdate = false;
            }
        }

        /// <summary>
        /// Shows "Unavailable" without a scheduler, "Not scheduled" without a wake time, and
        /// otherwise the time with a relative hint. The power overlay, hero properties and timer
        /// state are refreshed as well.
        /// </summary>
        private void RefreshSchedules()
        {
            WakeScheduleText = _wakeScheduler is null
                ? "Unavailable"
                : _wakeScheduler.ScheduledWakeLocal is { } wake
                    ? FormatScheduledTime(wake)
                    : "Not scheduled";

            OnPropertyChanged(nameof(IsWakeScheduled));
            NotifyPowerCountdownProperties();
            NotifyHeroProperties();
            UpdateCountdownTimerState();
        }

        /// <summary>
        /// The cap check comes first. Reaching the deadline completes the session and skips the
        /// other updates for this tick.
        /// </summary>
        private void OnCountdownTick()
        {
            if (IsSessionActive && _activeMaxDeadlineLocal is { } deadline && DateTime.Now >= deadline)
            {
                // The cap hours appear exactly as typed. Example: "1.5" gives "Time cap (1.5h)
                // reached".
                string capText = _maxDurationHoursInput;
                CompleteSession($"Time cap ({capText}h) reached");
                return;
            }

            OnPropertyChanged(nameof(MaxCapStatusText));

            // A wake time that has passed is cancelled so the schedule clears. The rest of this
            // tick is then skipped.
            if (_wakeScheduler?.ScheduledWakeLocal is { } wake && wake <= DateTime.Now)
            {
                try
                {
                    _wakeScheduler.CancelWake();
                    SetLastActionMessage("Wake-up time reached");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MainViewModel] Wake cleanup warning: {ex.Message}");
                }
                return;
            }

            // Refreshes the countdown and the hold duration once a second, the two texts that
            // change with the clock.
            OnPropertyChanged(nameof(PowerCountdownText));
            OnPropertyChanged(nameof(IndefiniteStatusText));
        }

        private void NotifyPowerCountdownProperties()
        {
            // Every property of the power overlay, notified together because they all depend on
            // the scheduler and the pause state.
            OnPropertyChanged(nameof(IsPowerCountdownVisible));
            OnPropertyChanged(nameof(IsPowerPaused));
            OnPropertyChanged(nameof(PowerPauseButtonText));
            OnPropertyChanged(nameof(PowerOverlayCaption));
            OnPropertyChanged(nameof(PowerCountdownText));
            OnPropertyChanged(nameof(PowerOverlayDetail));
        }

        /// <summary>
        /// Every summary and lock property that depends on session, hold or countdown state. It is
        /// called after any of them changes.
        /// </summary>
        private void NotifyHeroProperties()
        {
            OnPropertyChanged(nameof(VisualStateKey));
            OnPropertyChanged(nameof(StatusIndicatorText));
            OnPropertyChanged(nameof(StatusDescription));
            OnPropertyChanged(nameof(ProtectionSummary));
            OnPropertyChanged(nameof(ConfigSummaryText));
            OnPropertyChanged(nameof(ShowTaskCpuMetric));
            OnPropertyChanged(nameof(CanChangeMode));
            OnPropertyChanged(nameof(IsModeLocked));
            OnPropertyChanged(nameof(ModeLockHintText));
            OnPropertyChanged(nameof(IsMaxCapArmed));
            OnPropertyChanged(nameof(MaxCapStatusText));
            OnPropertyChanged(nameof(ShowIndefinitePrompt));
            OnPropertyChanged(nameof(ShowStayAwakePrompt));
            OnPropertyChanged(nameof(ShowPowerTimerPrompt));
        }

        /// <summary>
        /// An undefined mode falls back to its numeric or enum name through ToString.
        /// </summary>
        private static string DescribeMainMode(MainMode mode) => mode switch
        {
            MainMode.StayAwakeUntilCondition => "Stay-awake mode",
            MainMode.StayAwakeIndefinitely => "Indefinite hold mode",
            MainMode.PowerTimer => "Power timer mode",
            _ => mode.ToString()
        };

        /// <summary>
        /// Any end action without a power step reads as letting the PC sleep naturally.
        /// </summary>
        private static string DescribeEndAction(SessionEndAction action) => action switch
        {
            SessionEndAction.Sleep => "put the PC to sleep",
            SessionEndAction.Hibernate => "hibernate the PC",
            SessionEndAction.ShutDown => "shut the PC down",
            _ => "let the PC sleep naturally"
        };

        /// <summary>
        /// Negative values show as zero. Example: 1 day 2:03:04 gives "1d 02:03:04", and 45 minutes
        /// 9 seconds gives "00:45:09".
        /// </summary>
        private static string FormatCountdown(TimeSpan remaining)
        {
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            if (remaining.TotalDays >= 1)
            {
                return $"{(int)remaining.TotalDays}d {remaining:hh\\:mm\\:ss}";
            }
            return remaining.ToString(@"hh\:mm\:ss");
        }

        private static DateTime BuildDateTime(DateTime date, string timeText, string fieldName)
        {
            // Tries strict HH:mm first, then falls back to general TimeSpan parsing, which also
            // accepts forms such as "7:05". General parsing reads a bare number such as "7" as
            // days, so a time of a whole day or more is rejected.
            if ((!TimeSpan.TryParseExact(timeText, @"hh\:mm", CultureInfo.InvariantCulture, out TimeSpan time)
                 && !TimeSpan.TryParse(timeText, CultureInfo.InvariantCulture, out time))
                || time >= TimeSpan.FromDays(1))
            {
                throw new InvalidOperationException($"{fieldName} must use HH:mm format.");
            }

            // Example: "7:05" on any future date gives 07:05 of that date. The result must still
            // be later than now, or the method throws.
            DateTime result = date.Date.Add(time);
            if (result <= DateTime.Now)
            {
                throw new InvalidOperationException($"{fieldName} must be in the future.");
            }
            return result;
        }

        /// <summary>
        /// Parses with the invariant culture and checks an inclusive range. Example: with range 1
        /// to 60, "12" passes, "0" throws the range message and "x" throws the number message.
        /// </summary>
        private static int ParseInt(string value, string fieldName, int min, int max)
        {
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                throw new InvalidOperationException($"{fieldName} must be a valid number.");
            }
            if (parsed < min || parsed > max)
            {
                throw new InvalidOperationException($"{fieldName} must be between {min} and {max}.");
            }
            return parsed;
        }

        /// <summary>
        /// NaN and infinity are rejected explicitly, then the same inclusive range check applies.
        /// Example: "0.05" passes for the 0.05 to 168 hour cap.
        /// </summary>
        private static double ParseDouble(string value, string fieldName, double min, double max)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                throw new InvalidOperationException($"{fieldName} must be a valid number.");
            }
            if (double.IsNaN(parsed) || double.IsInfinity(parsed) || parsed < min || parsed > max)
            {
                throw new InvalidOperationException($"{fieldName} must be between {min} and {max}.");
            }
            return parsed;
        }

        /// <summary>
        /// A time already reached is marked "due now" instead of showing a relative delta.
        /// </summary>
        private static string FormatScheduledTime(DateTime localDateTime)
        {
            TimeSpan delta = localDateTime - DateTime.Now;
            if (delta <= TimeSpan.Zero)
            {
                return FormatLocalDateTime(localDateTime) + " (due now)";
            }
            return FormatLocalDateTime(localDateTime) + " (" + FormatRelativeDelta(delta) + ")";
        }

        private static string FormatLocalDateTime(DateTime localDateTime)
        {
            // Uses the current culture for day and month names.
            return $"{localDateTime:ddd, dd MMM yyyy} at {localDateTime:HH:mm}";
        }

        /// <summary>
        /// Example: 1 day 5h 20m gives "in 1d 5h", exactly 2 days gives "in 2d", 2h 18m gives "in
        /// 2.3h", 90 seconds gives "in 2m", and 10 seconds gives "in 1m".
        /// </summary>
        private static string FormatRelativeDelta(TimeSpan delta)
        {
            if (delta.TotalDays >= 1)
            {
                int days = (int)Math.Floor(delta.TotalDays);
                int hours = delta.Hours;
                if (hours <= 0) return $"in {days}d";
                return $"in {days}d {hours}h";
            }
            if (delta.TotalHours >= 1)
            {
                return $"in {delta.TotalHours:0.#}h";
            }
            return $"in {Math.Max(1, (int)Math.Ceiling(delta.TotalMinutes))}m";
        }

        /// <summary>
        /// Example: 1:12:30 gives "1h 12m", 3:05 gives "3m 5s", and a negative span gives "0s".
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            if (duration.TotalHours >= 1)
            {
                return $"{(int)duration.TotalHours}h {duration.Minutes}m";
            }
            if (duration.TotalMinutes >= 1)
            {
                return $"{(int)duration.TotalMinutes}m {duration.Seconds}s";
            }
            return $"{Math.Max(0, (int)duration.TotalSeconds)}s";
        }

        /// <summary>
        /// Sets the status line and logs it, without the popup that Warn shows.
        /// </summary>
        private void SetLastActionMessage(string message)
        {
            LastActionMessage = message;
            Console.WriteLine($"[MainViewModel] {message}");
        }

        /// <summary>
        /// Same as SetLastActionMessage but also raises WarningRequested, so the host can show the
        /// message.
        /// </summary>
        private void Warn(string message)
        {
            LastActionMessage = message;
            Console.WriteLine($"[MainViewModel] {message}");
            WarningRequested?.Invoke(message);
        }

        /// <summary>
        /// With no application dispatcher, or when already on its thread, the action runs inline.
        /// Otherwise it is queued with BeginInvoke and the caller does not wait.
        /// </summary>
        private void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            _ = dispatcher.BeginInvoke(action);
        }

        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Equal values return false and raise nothing. Callers use the result to skip
            // dependent notifications and saves.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // A null or empty name is passed through unchanged. LoadAndApplySettings uses the
            // empty name to refresh every binding.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
