/*
 * Picks one of three targets by comparing the bound value with default(TSource): greater gives
 * MajorObject, less gives MinorObject and equal gives ZeroObject. Values that are not
 * IComparable<TSource>, null included, also give ZeroObject.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace RalriVel.Converters;

internal class ZeroCompareConverter<TSource, TTarget> : IValueConverter
{
	public TTarget MajorObject { get; set; }
	public TTarget MinorObject { get; set; }
	public TTarget ZeroObject { get; set; }

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is IComparable<TSource> c)
		{
			// For TSource int, -3 compares below 0 and gives MinorObject, while 7 gives
			// MajorObject.
			int res = c.CompareTo(default);
			return res > 0 ? MajorObject : res < 0 ? MinorObject : ZeroObject;
		}
		return ZeroObject;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}
}
