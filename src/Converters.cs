using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorriLio.AvaloniaGUI
{
    /// <summary>
    /// True for any value other than null, so a button bound to a selection is enabled once
    /// something is selected.
    /// </summary>
    public class ObjectToBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value != null;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// True for text that is not empty or whitespace only.
    /// </summary>
    public class StringToBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => !string.IsNullOrWhiteSpace(value as string);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Turns a row index into an alternating background: even rows dark, odd rows a little
    /// lighter.
    /// </summary>
    public class ZebraRowConverter : IValueConverter
    {
        private static readonly IBrush EvenRowBrush = new SolidColorBrush(Color.Parse("#111111"));
        private static readonly IBrush OddRowBrush = new SolidColorBrush(Color.Parse("#1A1A1A"));

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is int index && index % 2 == 1 ? OddRowBrush : EvenRowBrush;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

namespace DorriLio.AvaloniaGUI.Converters
{
    /// <summary>
    /// True when the value's text differs from the converter parameter, so a dialog button whose
    /// caption equals the parameter is hidden.
    /// </summary>
    public class NotEqualToConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            !string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
