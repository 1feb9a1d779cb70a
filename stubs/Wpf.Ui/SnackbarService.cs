// A stand-in for the WPF-UI package, which the NuGet registry here does not serve: shows a
// message card in a SnackbarPresenter and removes it after its timeout.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public class SnackbarService
{
    private SnackbarPresenter? _presenter;

    public void SetSnackbarPresenter(SnackbarPresenter presenter)
    {
        _presenter = presenter;
    }

    /// <summary>Call on the UI thread. Does nothing before a presenter is set.</summary>
    public void Show(string title, string message, ControlAppearance appearance, UIElement? icon, TimeSpan timeout)
    {
        SnackbarPresenter? presenter = _presenter;
        if (presenter is null) return;

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon is not null) header.Children.Add(icon);
        header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 0, 0, 0) });

        var card = new Border
        {
            // Caution, the only appearance Smart Awake uses: amber, as in its warning dialog.
            Background = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 6, 0, 0),
            Child = new StackPanel
            {
                Children = { header, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap } }
            }
        };
        TextElement.SetForeground(card, Brushes.Black);
        presenter.Children.Add(card);

        var timer = new DispatcherTimer { Interval = timeout };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            presenter.Children.Remove(card);
        };
        timer.Start();
    }
}
