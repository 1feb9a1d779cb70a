// A stand-in for the WPF-UI package, which the NuGet registry here does not serve: only the
// controls and values that Smart Awake names, as plain WPF.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>The window base class: a plain WPF window.</summary>
public class FluentWindow : Window
{
}

/// <summary>The panel that SnackbarService shows its cards in, newest at the bottom.</summary>
public class SnackbarPresenter : StackPanel
{
}

public enum SymbolRegular
{
    Warning24
}

public enum ControlAppearance
{
    Caution
}

/// <summary>A symbol drawn as a text glyph.</summary>
public class SymbolIcon : TextBlock
{
    public SymbolIcon(SymbolRegular symbol, double fontSize)
    {
        Text = symbol == SymbolRegular.Warning24 ? "\u26A0" : string.Empty;
        FontSize = fontSize;
        VerticalAlignment = VerticalAlignment.Center;
    }
}

/// <summary>Only named by an alias in MainWindow.xaml.cs.</summary>
public class MessageBox
{
}

/// <summary>Only named by an alias in MainWindow.xaml.cs.</summary>
public enum MessageBoxResult
{
}
