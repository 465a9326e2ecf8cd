/*
 * Multiplies a bound double by Multiplier, which defaults to 1.0 so an unset converter passes
 * values through; for example, 200 with Multiplier 0.5 gives 100.
 */
using System.Globalization;
using CommunityToolkit.Maui.Converters;

namespace RalriVel.Converters;

public class ScaleConverter : BaseConverterOneWay<double, double>
{
	public double Multiplier { get; set; } = 1.0;
	public override double DefaultConvertReturnValue { get; set; }
	public override double ConvertFrom(double value, CultureInfo culture)
	{
		return value * Multiplier;
	}
}
