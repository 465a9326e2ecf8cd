/*
 * Validation rule that passes a string parsing as a decimal in the current culture and lying
 * within optional inclusive bounds; non-strings and unparsable text fail.
 */
namespace RalriVel.Validations;

public class IsTrueDecimalRule<T> : IValidationRule<T>
{
    public string ValidationMessage { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }

    public bool Check(T value)
    {
        var str = value as string;
        if (str is null)
            return false;

        if (!decimal.TryParse(str, out var d))
            return false;

        // A null bound is skipped; with MinValue 0 and MaxValue 100, "100" passes while "-1" and
        // "100.5" fail.
        if (MinValue is not null && d < MinValue)
            return false;
        if (MaxValue is not null && d > MaxValue)
            return false;

        return true;
    }
}
