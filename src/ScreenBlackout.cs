using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SmartAwake;

/// <summary>
/// Opaque full-screen cover used when this PC cannot power the display off
/// without locking the session. It covers the whole virtual desktop with a black
/// window and closes on any key, click, deliberate mouse movement or loss of focus.
/// </summary>
public sealed class ScreenBlackout : IDisposable
{
    /// <summary>
    /// Null whenever the cover is not showing; IsActive and the early returns in Show, Close and
    /// OnMouseMove all depend on this.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// MinValue makes the first movement after showing look infinitely old, so it can never dismiss
    /// by itself.
    /// </summary>
    private DateTime _lastMoveUtc = DateTime.MinValue;
    private Point _lastMovePos;
    private bool _disposed;

    /// <summary>True while the cover window is on screen.</summary>
    public bool IsActive => _window is not null;

    /// <summary>Fired after the cover closes.</summary>
    public event EventHandler? Dismissed;

    /// <summary>Shows the cover. No-ops if it is already showing.</summary>
    public void Show()
    {
        // After Dispose the cover can never be shown again; a second Show while visible would
        // otherwise leak a window.
        if (_disposed || _window is not null) return;

        var hint = new System.Windows.Controls.TextBlock
        {
            Text = "Screen blacked out — press any key to bring it back",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x3A, 0x46, 0x55)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 48)
        };

        // Sized from the virtual screen so one window spans every monitor, including ones at
        // negative coordinates.
        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            Background = Brushes.Black,
            Cursor = Cursors.None,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = SystemParameters.VirtualScreenLeft,
            Top = SystemParameters.VirtualScreenTop,
            Width = SystemParameters.VirtualScreenWidth,
            Height = SystemParameters.VirtualScreenHeight,
            Content = hint
        };

        _window.KeyDown += (_, _) => Close();
        _window.MouseDown += (_, _) => Close();
        _window.MouseMove += OnMouseMove;
        // Switching to another window counts as dismissal, so the cover never lingers behind a
        // focused app.
        _window.Deactivated += (_, _) => Close();
        _window.Show();
        // Activation and focus are needed for KeyDown to reach this window; without them a key
        // press would not dismiss.
        _window.Activate();
        _window.Focus();

        // After four seconds the hint fades out and stays gone, leaving pure black.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(3))
        {
            BeginTime = TimeSpan.FromSeconds(4),
            FillBehavior = FillBehavior.HoldEnd
        };
        hint.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>Dismisses the cover. No-ops if not showing.</summary>
    public void Close()
    {
        // Clearing the field before w.Close() matters because closing raises Deactivated, which
        // calls Close again and must find nothing to do.
        var w = _window;
        if (w is null) return;
        _window = null;   // claim it before Close() so re-entrant events no-op
        // Reset so the next Show again ignores its first mouse event.
        _lastMoveUtc = DateTime.MinValue;

        // A failed close is only logged; Dismissed still fires because the field is already
        // cleared.
        try { w.Close(); }
        catch (Exception ex) { Console.WriteLine($"[ScreenBlackout] Close warning: {ex.Message}"); }

        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_window is null) return;

        var pos = e.GetPosition(_window);
        var now = DateTime.UtcNow;
        var elapsed = now - _lastMoveUtc;
        // Example: moving from (10,10) to (11,12) gives about 2.24 px, enough to dismiss if within
        // 500 ms.
        var distance = (pos - _lastMovePos).Length;
        // Every event updates the stored time and position, so two events must be close in both
        // time and space.
        _lastMoveUtc = now;
        _lastMovePos = pos;

        // Only a second movement of at least 2 px within half a second dismisses,
        // so a single stray mouse event does not.
        if (elapsed < TimeSpan.FromMilliseconds(500) && distance >= 2)
            Close();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Close();
    }
}
