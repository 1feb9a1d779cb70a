/*
 * Turns bound enum values into readable text by matching the value's runtime type to that enum's
 * ToDisplayText; the conversion only goes one way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SmartAwake;

/// <summary>
/// Shows an enum picker's items with their display texts.
/// </summary>
public sealed class EnumDisplayTextConverter : IValueConverter
{
    /// <summary>
    /// Any other value becomes its ToString text, and null becomes an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        StayAwakeCondition condition => condition.ToDisplayText(),
        SessionEndAction action => action.ToDisplayText(),
        ScheduledPowerAction action => action.ToDisplayText(),
        DisplayBehaviorMode mode => mode.ToDisplayText(),
        _ => value?.ToString() ?? string.Empty
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
