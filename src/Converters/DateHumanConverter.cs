using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace RalriVel.Converters;

/// <summary>
/// A date as day and month name in the current culture, e.g. "5 марта", as ClaimItemView shows its
/// headers.
/// </summary>
public class DateHumanConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value is DateTime dt ? $"{dt:d MMMM}" : null;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}
}
