/*
 * WPF binding converters that turn booleans, nulls, strings, byte counts and fractions into
 * visibility, text, widths and grid lengths for XAML. Most work one way: ConvertBack throws
 * NotSupportedException everywhere except InverseBoolConverter, which negates back, and
 * EqualsConverter, which returns Binding.DoNothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Torvizo.Core.Common;

namespace Torvizo.App;

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything other than a boxed true (null, false, a string) converts to true, so an unset
    /// source reads as true.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => !(value is true);
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => !(value is true);
}

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class NullToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// An empty string collapses just like null, whereas NullToVisibleConverter reacts to null
    /// only.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is null or "" ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class NullToVisibleConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is null ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class EmptyToVisibleConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is null or "" ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class PasswordHintConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is true ? "Password già impostata: lascia vuoti i campi per mantenerla." : "Imposta la password:";
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class BytesConverter : IValueConverter
{
    /// <summary>
    /// Only long and int are formatted; a double or any other type yields an empty string.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value switch
    {
        long l => Fmt.Bytes(l),
        int i => Fmt.Bytes(i),
        _ => ""
    };
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Width of a bar segment: fraction (first value) of the track width (second value) minus its border.</summary>
public sealed class SegmentWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type t, object p, CultureInfo c)
    {
        // A missing or non-double value counts as 0, and 2 is taken off the track width for the
        // border.
        var fraction = values.Length > 0 && values[0] is double f ? f : 0d;
        var width = values.Length > 1 && values[1] is double w ? w - 2d : 0d;
        // Example: fraction 0.5 on a 202-wide track gives floor(0.5 × 200) = 100; the minimum of 4
        // keeps even a zero fraction visible.
        return Math.Max(4d, Math.Floor(fraction * Math.Max(0d, width)));
    }
    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class EqualsConverter : IValueConverter
{
    /// <summary>
    /// Compares string forms, so an enum value matches a parameter written as its name; null
    /// against a null parameter is true.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => Equals(value?.ToString(), p?.ToString());
    /// <summary>
    /// Returning DoNothing leaves the source as it is, so unchecking a radio button writes nothing
    /// back.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

public sealed class KeyEqualsConverter : IMultiValueConverter
{
    /// <summary>
    /// Any count other than exactly two values gives false.
    /// </summary>
    public object Convert(object[] values, Type t, object p, CultureInfo c) =>
        values.Length == 2 && Equals(values[0]?.ToString(), values[1]?.ToString());
    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class StarWidthConverter : IValueConverter
{
    /// <summary>
    /// The 0.004 minimum keeps a zero or non-double value from producing a zero-star column.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        new GridLength(Math.Max(0.004, value is double d ? d : 0d), GridUnitType.Star);
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Value minus the offset given as parameter (72 by default), never below zero.</summary>
public sealed class MinusMarginConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // The parameter is parsed with the invariant culture, so "12.5" works in any UI locale;
        // anything unparsable falls back to 72.
        var offset = p is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 72d;
        // Example: 300 with parameter "100" gives 200; 50 gives 0 rather than a negative width.
        return value is double v && v > offset ? v - offset : 0d;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
