using System;
using System.Globalization;
using System.Windows.Data;
using FreeJackLauncher.Models;

namespace FreeJackLauncher.Helpers;

/// <summary>
/// Shows a stored pad button name as its label (ControllerConfig.PadButtonDisplay).
/// </summary>
public class PadButtonDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => ControllerConfig.PadButtonDisplay(value as string ?? "");

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
