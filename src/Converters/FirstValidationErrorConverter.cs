/*
 * Shows the first message from a sequence of validation errors; a null or empty sequence gives
 * DefaultConvertReturnValue, which starts as an empty string.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Maui.Converters;

namespace RalriVel.Converters;

public class FirstValidationErrorConverter : BaseConverterOneWay<IEnumerable<string>, string>
{
	public override string DefaultConvertReturnValue { get; set; } = string.Empty;

	public override string ConvertFrom(IEnumerable<string> value, CultureInfo culture)
	{
		return value?.FirstOrDefault() ?? DefaultConvertReturnValue;
	}
}
