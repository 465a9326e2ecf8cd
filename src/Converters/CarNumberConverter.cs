/*
 * Normalizes a car number string for display: non-string input and any attempt to convert back
 * both give null.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using System;
using System.Globalization;

namespace RalriVel.Converters;

public class CarNumberConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string s) return s.Trim().ToUpper().Replace('Y', '\u0423');
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return null;
    }
}
