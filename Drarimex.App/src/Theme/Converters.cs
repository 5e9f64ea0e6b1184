/*
 * Value converters for XAML bindings covering visibility, negation, numbering and equality; the
 * one-way ones throw if a binding tries to convert back.
 */
using System.Windows;
using System.Windows.Data;

namespace Drarimex.App.Theme;

/// <summary>Visible when the value is false.</summary>
public sealed class InverseVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Anything other than boolean true, including null, gives Visible.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Negates a boolean.</summary>
public sealed class NotConverter : IValueConverter
{
    /// <summary>
    /// Null or non-boolean values give true, and ConvertBack applies the same negation so two-way
    /// bindings work.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) => value is not true;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => value is not true;
}

/// <summary>The 1-based numeral of a 0-based position.</summary>
public sealed class PositionNumeralConverter : IValueConverter
{
    /// <summary>
    /// For example, position 0 becomes Numeral(1); non-integers give an empty string.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is int i ? ViewModels.Format.Numeral(i + 1) : "";

    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>True when the two bound values are equal.</summary>
public sealed class EqualsConverter : IMultiValueConverter
{
    /// <summary>
    /// Gives false unless exactly two values are bound; object.Equals compares boxed values and
    /// nulls.
    /// </summary>
    public object Convert(object[] values, Type t, object p, System.Globalization.CultureInfo c)
        => values.Length == 2 && Equals(values[0], values[1]);

    public object[] ConvertBack(object value, Type[] t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
