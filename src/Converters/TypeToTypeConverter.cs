/*
 * Maps up to ten source values to target values for one-way bindings, pairing K0–K9 with V0–V9 by
 * index. The pairs are copied into a dictionary on the first Convert call, so later changes to K,
 * V or LastIndex no longer take effect. A value of the wrong type, or one with no matching key,
 * returns DefaultValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace RalriVel.Converters;

public class TypeToTypeConverter<TSource, TTarget> : IValueConverter
{
	private bool _isInitialized;

	/// <summary>
	/// Inclusive index of the last pair used, valid from 0 to 9; with the default 0, only K0 to V0
	/// is mapped, and a value above 9 throws in Initialize.
	/// </summary>
	public int LastIndex { get; set; }

	public TSource K0 { get; set; }
	public TSource K1 { get; set; }
	public TSource K2 { get; set; }
	public TSource K3 { get; set; }
	public TSource K4 { get; set; }
	public TSource K5 { get; set; }
	public TSource K6 { get; set; }
	public TSource K7 { get; set; }
	public TSource K8 { get; set; }
	public TSource K9 { get; set; }

	public TTarget V0 { get; set; }
	public TTarget V1 { get; set; }
	public TTarget V2 { get; set; }
	public TTarget V3 { get; set; }
	public TTarget V4 { get; set; }
	public TTarget V5 { get; set; }
	public TTarget V6 { get; set; }
	public TTarget V7 { get; set; }
	public TTarget V8 { get; set; }
	public TTarget V9 { get; set; }

	public TTarget DefaultValue { get; set; }

	private readonly Dictionary<TSource, TTarget> _dictionary = new();

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (!_isInitialized)
		{
			Initialize();
		}

		if (value is TSource key)
		{
			if (_dictionary.TryGetValue(key, out var result))
			{
				return result;
			}
		}

		return DefaultValue;
	}

	private void Initialize()
	{
		_isInitialized = true;

		TSource[] keys = { K0, K1, K2, K3, K4, K5, K6, K7, K8, K9 };
		TTarget[] values = { V0, V1, V2, V3, V4, V5, V6, V7, V8, V9 };

		for (int i = 0; i <= LastIndex; i++)
		{
			// When keys repeat, the earlier pair wins; for example, K0 = K2 = 5 keeps V0 and drops
			// V2.
			if (!_dictionary.TryGetValue(keys[i], out _))
			{
				_dictionary.Add(keys[i], values[i]);
			}
		}
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}
}
