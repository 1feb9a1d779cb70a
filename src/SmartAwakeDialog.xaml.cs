/*
 * Builds a borderless modal message box in two modes: a one-button warning and a two-button
 * confirmation that reports which button closed it. Both factory methods fill in the texts on a
 * fresh instance and then block in ShowDialog. The button and Escape handlers set Confirmed before
 * closing, so the caller can read it once ShowDialog returns.
 */
using System.Windows;
using System.Windows.Input;

namespace SmartAwake;

public partial class SmartAwakeDialog : Window
{
    public bool Confirmed { get; private set; }

    private SmartAwakeDialog()
    {
        InitializeComponent();

        // Lets the user drag the window by pressing the left button anywhere on its surface.
        MouseLeftButtonDown += (_, _) => DragMove();
        KeyDown += OnKeyDown;
    }

    public static void ShowWarning(Window owner, string message, string title = "Warning")
    {
        var dlg = new SmartAwakeDialog
        {
            Owner = owner,
            TitleText = { Text = title },
            MessageText = { Text = message }
        };
        dlg.PrimaryButton.Content = "OK";
        // Only OK remains, and nothing is read back from the dialog.
        dlg.SecondaryButton.Visibility = Visibility.Collapsed;
        dlg.ShowDialog();
    }

    public static bool ShowConfirmation(Window owner, string message, string title = "Confirm",
        string yesText = "Yes", string noText = "No")
    {
        var dlg = new SmartAwakeDialog
        {
            Owner = owner,
            TitleText = { Text = title },
            MessageText = { Text = message },

            IconBorder =
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x33, 0x38, 0xBD, 0xF8))
            },

            IconPath =
            {
                Data = System.Windows.Media.Geometry.Parse(
                    "M 8 1 A 7 7 0 1 0 8 15 A 7 7 0 1 0 8 1 M 8 5 L 8 9 M 8 11 L 8 12"
                ),
                Stroke = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0xFF, 0x38, 0xBD, 0xF8))
            }
        };
        dlg.PrimaryButton.Content = yesText;
        dlg.SecondaryButton.Content = noText;
        dlg.SecondaryButton.Visibility = Visibility.Visible;
        dlg.ShowDialog();
        // Stays false for No, Escape or any close that skips both button handlers, since Confirmed
        // starts false.
        return dlg.Confirmed;
    }

    private void PrimaryButton_OnClick(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void SecondaryButton_OnClick(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape counts as No, and other keys are ignored.
        if (e.Key == Key.Escape)
        {
            Confirmed = false;
            Close();
        }
    }
}
