/*
 * Runs the main window of the app. It binds a view model to the UI and keeps a tray icon in step
 * with it, using one coloured dot icon per state. It also registers a global hotkey through Win32
 * and handles it in a window-procedure hook, and it shows or closes a screen blackout overlay.
 * Property changes on the view model drive the status storyboards and the tray icon and tooltip.
 * Calls from other threads are re-posted to the dispatcher. The window is only destroyed on the
 * exit path: any other close request just hides it to the tray, and OnClosed then releases the
 * hotkey, tray objects, icons and view model.
 */
using System;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using AppDialog = Wpf.Ui.Controls.MessageBox;
using AppDialogResult = Wpf.Ui.Controls.MessageBoxResult;
using System.Windows.Media;
using Color = System.Drawing.Color;
using DrawingIcon = System.Drawing.Icon;
using DrawingFontStyle = System.Drawing.FontStyle;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolStripItem = System.Windows.Forms.ToolStripItem;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;

namespace SmartAwake;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Windows posts WM_HOTKEY when a registered hotkey is pressed, with the registration id in
    /// wParam, which WndProc matches against HOTKEY_STOP_MOUSE_SIM.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const int HOTKEY_STOP_MOUSE_SIM = 1;
    /// <summary>
    /// Records whether the last RegisterHotKey call succeeded, so a re-registration first releases
    /// the previous combination.
    /// </summary>
    private bool _hotkeyRegistered = false;

    /// <summary>
    /// Preview runs before the focused control sees the key, so capture mode consumes every press.
    /// Escape cancels without changing the hotkey, a combination accepted by HotkeyUtil ends
    /// capture and stores it, and any other key is swallowed while capture stays on.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (_viewModel.IsCapturingHotkey)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey; Alt+S,
            // for example, arrives as Key.System with SystemKey S.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape)
            {
                _viewModel.IsCapturingHotkey = false;
                e.Handled = true;
                return;
            }
            if (HotkeyUtil.TryFromKeyPress(Keyboard.Modifiers, key, out var mods, out var vk))
            {
                _viewModel.IsCapturingHotkey = false;
                _viewModel.SetStopMouseHotkey(mods, vk);
                e.Handled = true;
            }
            else
            {
                e.Handled = true; // Swallow the key press while capturing
            }
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Frees the unmanaged icon handle that Bitmap.GetHicon creates in CreateDotIcon.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool DestroyIcon(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly MainViewModel _viewModel;
    private readonly SnackbarService _snackbarService;
    private readonly DrawingIcon _activeIcon;
    private readonly DrawingIcon _forcedIcon;
    private readonly DrawingIcon _idleIcon;
    private readonly DrawingIcon _offIcon;
    private readonly ContextMenuStrip _trayMenu;
    private readonly NotifyIcon _trayIcon;
    private readonly ScreenBlackout _screenBlackout;
    /// <summary>
    /// Separates a real exit from an ordinary close; OnClosing hides the window instead of closing
    /// it while this is false.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// Makes DisposeResources run only once.
    /// </summary>
    private bool _isDisposed;

    public MainWindow()
    {
        _snackbarService = new SnackbarService();
        _screenBlackout = new ScreenBlackout();
        InitializeComponent();

        // Ensure window fits screen with some padding
        if (Height > System.Windows.SystemParameters.WorkArea.Height - 20)
            Height = System.Windows.SystemParameters.WorkArea.Height - 20;
        if (Width > System.Windows.SystemParameters.WorkArea.Width - 20)
            Width = System.Windows.SystemParameters.WorkArea.Width - 20;

        // The presenter must be set before OnWarningRequested can show a snackbar.
        _snackbarService.SetSnackbarPresenter(RootSnackbar);

        _viewModel = new MainViewModel();
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // These are single delegates rather than events, so the view model can get a direct answer
        // back, such as the bool from the confirmation dialogs.
        _viewModel.WarningRequested = OnWarningRequested;
        _viewModel.ConfirmPowerActionRequested = ConfirmRiskyPowerAction;
        _viewModel.ConfirmSessionEndRequested = ConfirmRiskySessionEndAction;
        _viewModel.ScreenBlackoutRequested += OnScreenBlackoutRequested;
        _viewModel.HotkeyChanged += (_, _) => RegisterConfiguredHotkey();
        // Mirrors the SetScreenBlackoutActive(true) call in OnScreenBlackoutRequested, so the view
        // model learns when the overlay is dismissed.
        _screenBlackout.Dismissed += (_, _) => _viewModel.SetScreenBlackoutActive(false);
        DataContext = _viewModel;

        // Dedicated tray icons drawn with brand colors; each state carries its color in its own
        // filled circle so the tray reads the product state without opening the context menu.
        _activeIcon = CreateDotIcon(Color.FromArgb(0x16, 0xA3, 0x4A));
        _forcedIcon = CreateDotIcon(Color.FromArgb(0x25, 0x63, 0xEB));
        _idleIcon = CreateDotIcon(Color.FromArgb(0x64, 0x74, 0x8B));
        _offIcon = CreateDotIcon(Color.FromArgb(0x47, 0x55, 0x69));

        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add(new ToolStripMenuItem("Open Smart Awake", null, (_, _) => ShowFromTray()));
        _trayMenu.Items.Add(new ToolStripMenuItem("Stop everything", null, (_, _) => StopEverythingFromTray()));
        _trayMenu.Items.Add(new ToolStripSeparator());
        // The task is discarded; ExitApplicationAsync catches shutdown errors itself.
        _trayMenu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => _ = ExitApplicationAsync()));

        // The idle icon and placeholder tooltip are replaced by UpdateTrayState once the window
        // has loaded.
        _trayIcon = new NotifyIcon
        {
            Icon = _idleIcon,
            Text = "Smart Awake | Starting...",
            ContextMenuStrip = _trayMenu,
            Visible = true
        };

        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowFromTray();
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();

        // Maximised start only applies when the window is shown. When starting hidden, the window
        // is minimised, kept off the taskbar and hidden so it does not flash; the Loaded handler
        // then restores the normal state.
        if (_viewModel.ShowWindowOnStart && _viewModel.OpenMaximizedOnStart)
        {
            WindowState = WindowState.Maximized;
        }

        if (!_viewModel.ShowWindowOnStart)
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
            Visibility = Visibility.Hidden;
        }

        Loaded += (_, _) =>
        {
            UpdateStatusVisualState();
            UpdateTrayState();
            // Deferred to ContextIdle so the scroll reset runs after layout has measured the
            // content.
            Dispatcher.BeginInvoke(MainScroll.ScrollToTop, System.Windows.Threading.DispatcherPriority.ContextIdle);

            // Initial hide to tray if user chose to start hidden
            if (!_viewModel.ShowWindowOnStart)
            {
                // After hiding, the state goes back to Normal and the taskbar entry is restored,
                // so a later ShowFromTray brings up an ordinary window.
                Hide();
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
            }
        };
    }

    /// <summary>
    /// This is the first point where the window handle exists. It hooks WndProc for WM_HOTKEY,
    /// gives the handle to the view model, registers the hotkey and centres on the monitor holding
    /// the window.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(handle)?.AddHook(WndProc);
        _viewModel.SetWindowHandle(handle);
        RegisterConfiguredHotkey();
        CenterOnScreen(System.Windows.Forms.Screen.FromHandle(handle));
    }

    /// <summary>
    /// Returns early while no handle exists, so calls made before OnSourceInitialized do nothing.
    /// On failure a warning is only shown once the window has loaded; before that the failure is
    /// only logged.
    /// </summary>
    private void RegisterConfiguredHotkey()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;

        if (_hotkeyRegistered)
        {
            UnregisterHotKey(handle, HOTKEY_STOP_MOUSE_SIM);
            _hotkeyRegistered = false;
        }

        var mods = _viewModel.StopMouseHotkeyModifiers;
        var vk = _viewModel.StopMouseHotkeyVirtualKey;
        // This fails when another process already holds the same modifiers and key.
        if (RegisterHotKey(handle, HOTKEY_STOP_MOUSE_SIM, mods, vk))
        {
            _hotkeyRegistered = true;
        }
        else
        {
            Console.WriteLine($"[MainWindow] WARNING: Failed to register hotkey {_viewModel.StopMouseHotkeyText} — it may be in use by another application.");
            if (IsLoaded)
            {
                var humanReadable = _viewModel.StopMouseHotkeyText;
                OnWarningRequested($"Couldn't register the shortcut {humanReadable}. Another app may already use it — pick a different combination.");
            }
        }
    }

    /// <summary>
    /// Screen.WorkingArea is in device pixels, so it is divided by the TransformToDevice scale to
    /// get WPF units, falling back to 1 without a presentation source. At 150%, a 2880 px tall area
    /// becomes 1920 units, and a 1000-unit window on a screen with top 0 gets Top = (1920 - 1000) /
    /// 2 = 460.
    /// </summary>
    private void CenterOnScreen(System.Windows.Forms.Screen screen)
    {
        var source = PresentationSource.FromVisual(this);
        var scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
        var scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;

        var screenHeight = screen.WorkingArea.Height / scaleY;
        var screenWidth = screen.WorkingArea.Width / scaleX;

        // Ensure window fits screen with some padding
        if (Height > screenHeight - 20)
            Height = screenHeight - 20;
        if (Width > screenWidth - 20)
            Width = screenWidth - 20;

        // Adding the scaled working-area origin places the window correctly on monitors whose
        // origin is not 0,0.
        Left = (screenWidth - Width) / 2 + screen.WorkingArea.Left / scaleX;
        Top = (screenHeight - Height) / 2 + screen.WorkingArea.Top / scaleY;
    }

    /// <summary>
    /// Only the registered hotkey id is marked handled; it executes ToggleMouseSimCommand, and
    /// every other message is left for WPF.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_STOP_MOUSE_SIM)
        {
            _viewModel.ToggleMouseSimCommand.Execute(null);
            handled = true;
            return IntPtr.Zero;
        }
        return IntPtr.Zero;
    }

    private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.IsSettingsOpen = !_viewModel.IsSettingsOpen;
    }

    private void SettingsCloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.IsSettingsOpen = false;
    }

    private void AboutWebsite_OnClick(object sender, RoutedEventArgs e)
    {
        // Shell execute hands the address to the default handler; failures are written to the
        // console only.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://publisher.example",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to open About link: {ex.Message}");
        }
    }

    private void SettingsScrim_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        _viewModel.IsSettingsOpen = false;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The status animation reacts to the state key and indicator text, while the tray also
        // reacts to speed so the tooltip's speed stays current.
        if (e.PropertyName is nameof(MainViewModel.VisualStateKey) or nameof(MainViewModel.StatusIndicatorText))
        {
            UpdateStatusVisualState();
        }

        if (e.PropertyName is nameof(MainViewModel.VisualStateKey)
            or nameof(MainViewModel.StatusIndicatorText)
            or nameof(MainViewModel.FormattedSpeed))
        {
            UpdateTrayState();
        }

        // The pattern binds as PropertyName is (IsAwake or SelectedDisplayBehaviorMode), then the
        // && terms apply. An active overlay closes when awake turns off or the display mode leaves
        // TurnScreenOffNoLock.
        if (e.PropertyName is nameof(MainViewModel.IsAwake) or nameof(MainViewModel.SelectedDisplayBehaviorMode)
            && _screenBlackout.IsActive
            && (!_viewModel.IsAwake || _viewModel.SelectedDisplayBehaviorMode != DisplayBehaviorMode.TurnScreenOffNoLock))
        {
            _screenBlackout.Close();
        }
    }

    private void OnScreenBlackoutRequested(object? sender, EventArgs e)
    {
        // The request may be raised off the UI thread, so the handler re-posts itself to the
        // dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnScreenBlackoutRequested(sender, e));
            return;
        }

        // Ignored during exit or while an overlay is already showing, so repeated requests open
        // only one.
        if (_isExiting || _screenBlackout.IsActive)
        {
            return;
        }

        _viewModel.SetScreenBlackoutActive(true);
        _screenBlackout.Show();
    }

    private void OnWarningRequested(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnWarningRequested(message));
            return;
        }

        // A snackbar in a hidden window would go unseen, so the tray case uses a dialog owned by
        // this window instead.
        if (IsVisible)
            _snackbarService.Show("Smart Awake", message, ControlAppearance.Caution,
                new SymbolIcon(SymbolRegular.Warning24, 14), TimeSpan.FromSeconds(5));
        else
            SmartAwakeDialog.ShowWarning(this, message, "Warning");
    }

    private bool ConfirmRiskyPowerAction(ScheduledPowerAction action, DateTime runAt)
    {
        // None needs no confirmation; every other action asks, showing its display name and the
        // time as yyyy-MM-dd HH:mm:ss.
        if (action == ScheduledPowerAction.None)
        {
            return true;
        }

        var actionName = action.ToDisplayText();
        var prompt = $"You are scheduling '{actionName}' at {runAt:yyyy-MM-dd HH:mm:ss}.\n\nThis can interrupt active work. Continue?";
        return SmartAwakeDialog.ShowConfirmation(this, prompt, "Confirm Power Action", "Continue", "Cancel");
    }

    private bool ConfirmRiskySessionEndAction(string message)
    {
        return SmartAwakeDialog.ShowConfirmation(this, message, "Confirm End Action", "Continue", "Cancel");
    }

    private void UpdateStatusVisualState()
    {
        // Storyboards are not run before Loaded; the Loaded handler calls this once to catch up.
        if (!IsLoaded)
        {
            return;
        }

        switch (_viewModel.VisualStateKey)
        {
            case "ACTIVE":
                BeginStoryboard("ActiveTransitionStoryboard");
                StartPulse();
                break;
            case "FORCED":
                BeginStoryboard("ForcedTransitionStoryboard");
                StartPulse();
                break;
            case "OFF":
                StopPulse();
                BeginStoryboard("OffTransitionStoryboard");
                break;
            // Any key other than ACTIVE, FORCED or OFF falls back to the idle look, matching the
            // default icon in UpdateTrayState.
            default:
                StopPulse();
                BeginStoryboard("IdleTransitionStoryboard");
                break;
        }
    }

    private void UpdateTrayState()
    {
        _trayIcon.Icon = _viewModel.VisualStateKey switch
        {
            "ACTIVE" => _activeIcon,
            "FORCED" => _forcedIcon,
            "OFF" => _offIcon,
            _ => _idleIcon,
        };

        _trayIcon.Text = BuildTrayText(_viewModel.StatusIndicatorText, _viewModel.FormattedSpeed);
    }

    private void BeginStoryboard(string resourceKey)
    {
        if (Resources[resourceKey] is Storyboard storyboard)
        {
            // Beginning as controllable is what lets Stop(this) in StopStoryboard halt it; a
            // missing or non-Storyboard resource is silently ignored.
            storyboard.Begin(this, true);
        }
    }

    private void StopStoryboard(string resourceKey)
    {
        if (Resources[resourceKey] is Storyboard storyboard)
        {
            storyboard.Stop(this);
        }
    }

    private void StartPulse()
    {
        BeginStoryboard("PulseStoryboard");
    }

    private void StopPulse()
    {
        StopStoryboard("PulseStoryboard");
        // Opacity is set back to full after the pulse stops.
        StatusCoreDot.Opacity = 1.0;
    }

    /// <summary>
    /// The tooltip is cut to 63 characters. "Smart Awake | " and " | " take 17 of them, leaving 46
    /// for state and speed together.
    /// </summary>
    private static string BuildTrayText(string state, string speedText)
    {
        var tooltip = $"Smart Awake | {state} | {speedText}";
        return tooltip.Length <= 63 ? tooltip : tooltip[..63];
    }

    private void StopEverythingFromTray()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(StopEverythingFromTray);
            return;
        }

        _viewModel.StopAllActivity();
    }

    private void ShowFromTray()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ShowFromTray);
            return;
        }

        // Computed before restoring, so only a window that was hidden or minimised is recentred,
        // on the monitor under the cursor; a visible window keeps its place.
        var wasHidden = !IsVisible || WindowState == WindowState.Minimized;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        if (!IsVisible)
        {
            Show();
        }

        if (wasHidden && WindowState == WindowState.Normal)
        {
            var cursor = System.Windows.Forms.Cursor.Position;
            CenterOnScreen(System.Windows.Forms.Screen.FromPoint(cursor));
        }

        Activate();
        // Toggling Topmost on and off raises the window above others without leaving it pinned on
        // top.
        Topmost = true;
        Topmost = false;
    }

    private void ChangeHotkeyButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Clicking again cancels capture; otherwise OnPreviewKeyDown ends it.
        _viewModel.IsCapturingHotkey = !_viewModel.IsCapturingHotkey;
    }

    private async Task ExitApplicationAsync()
    {
        if (_isExiting)
        {
            return;
        }

        // Set before awaiting, so repeated exit clicks do nothing and OnClosing lets the coming
        // Close through.
        _isExiting = true;

        try
        {
            await _viewModel.ShutdownAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MainWindow] Exit warning: {ex.Message}");
        }

        Close();
        System.Windows.Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_isExiting)
        {
            // Any close not started by ExitApplicationAsync is cancelled and the app keeps running
            // in the tray.
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        DisposeResources();
        base.OnClosed(e);
    }

    private void DisposeResources()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // The hotkey is released while the handle is still obtainable, and handlers are detached
        // before the view model is disposed.
        UnregisterHotKey(new WindowInteropHelper(this).Handle, HOTKEY_STOP_MOUSE_SIM);
        _screenBlackout.Dispose();
        _viewModel.ScreenBlackoutRequested -= OnScreenBlackoutRequested;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.WarningRequested = null;
        _viewModel.ConfirmPowerActionRequested = null;
        _viewModel.Dispose();
        // The tray icon is hidden before it is disposed.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _trayMenu.Dispose();
        _activeIcon.Dispose();
        _forcedIcon.Dispose();
        _idleIcon.Dispose();
        _offIcon.Dispose();
    }

    /// <summary>
    /// Draws an anti-aliased 12 px circle inset 2 px on a transparent 16x16 bitmap. GetHicon makes
    /// an unmanaged icon, and FromHandle only wraps it, so a clone is returned and the original
    /// handle is destroyed in finally.
    /// </summary>
    private static DrawingIcon CreateDotIcon(Color color)
    {
        using var bmp = new System.Drawing.Bitmap(16, 16);
        using (var graphics = System.Drawing.Graphics.FromImage(bmp))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);

            using var brush = new System.Drawing.SolidBrush(color);
            graphics.FillEllipse(brush, 2, 2, 12, 12);
        }

        var handle = bmp.GetHicon();
        try
        {
            using var iconTemp = DrawingIcon.FromHandle(handle);
            return (DrawingIcon)iconTemp.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }
}
