/*
 * Validation rule that passes only a string with at least one non-whitespace character; null,
 * empty, whitespace-only and non-string values all fail.
 */
namespace RalriVel.Validations;

public class IsNotNullOrEmptyRule<T> : IValidationRule<T>
{
    public string ValidationMessage { get; set; }

    public bool Check(T value)
    {
        var str = value as string;
        if (str is null)
            return false;

        return !string.IsNullOrWhiteSpace(str);
    }
}
