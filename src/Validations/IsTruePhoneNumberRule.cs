/*
 * Validation rule passing only a string of exactly ten digits, required both as a ten-digit run
 * and as the whole length; "0123456789" passes, while "+0123456789" fails the length test.
 */
using System.Text.RegularExpressions;

namespace RalriVel.Validations;

public class IsTruePhoneNumberRule<T> : IValidationRule<T>
{
    public string ValidationMessage { get; set; }

    public bool Check(T value)
    {
        if (value is null)
            return false;

        var str = value as string;
        if (string.IsNullOrWhiteSpace(str))
            return false;

        return Regex.IsMatch(str, @"\d{10}") && (str.Length == 10);
    }
}
