// Stand-in for CommunityToolkit.Maui (the package is not served here): the converters the app uses.
using System.Collections;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace CommunityToolkit.Maui.Converters;

/// <summary>
/// One-way converter from TFrom to TTo; usable as a resource or directly as a markup extension.
/// </summary>
[AcceptEmptyServiceProvider]
public abstract class BaseConverterOneWay<TFrom, TTo> : IValueConverter, IMarkupExtension<IValueConverter>
{
    public abstract TTo DefaultConvertReturnValue { get; set; }

    public abstract TTo ConvertFrom(TFrom value, CultureInfo? culture);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is TFrom from ? ConvertFrom(from, culture)
            : value is null && default(TFrom) is null ? ConvertFrom(default!, culture)
            : DefaultConvertReturnValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException($"{GetType().Name} converts one way only");

    public IValueConverter ProvideValue(IServiceProvider serviceProvider) => this;

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => this;
}

public class IsNotNullConverter : BaseConverterOneWay<object?, bool>
{
    public override bool DefaultConvertReturnValue { get; set; }

    public override bool ConvertFrom(object? value, CultureInfo? culture) => value is not null;
}

public class IsStringNotNullOrEmptyConverter : BaseConverterOneWay<string?, bool>
{
    public override bool DefaultConvertReturnValue { get; set; }

    public override bool ConvertFrom(string? value, CultureInfo? culture) => !string.IsNullOrEmpty(value);
}

/// <summary>
/// Joins the items of a list with Separator; null items are left out.
/// </summary>
public class ListToStringConverter : BaseConverterOneWay<IEnumerable?, string>
{
    public string Separator { get; set; } = string.Empty;

    public override string DefaultConvertReturnValue { get; set; } = string.Empty;

    public override string ConvertFrom(IEnumerable? value, CultureInfo? culture)
        => value is null ? DefaultConvertReturnValue : string.Join(Separator, value.Cast<object?>().Where(i => i is not null));
}

/// <summary>
/// True when the bound value equals the converter parameter.
/// </summary>
public class IsEqualConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Equals(value, parameter);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException($"{GetType().Name} converts one way only");
}
