/*
 * Validation rule accepting a vehicle number that is 6 to 12 characters after trimming and
 * contains only Latin letters and digits, once Cyrillic letters that look like Latin ones are
 * swapped for those Latin letters.
 */
using System.Text.RegularExpressions;

namespace RalriVel.Validations;

public class IsTrueCarNumberRule<T> : IValidationRule<T>
{
    public string ValidationMessage { get; set; }

    public bool Check(T value)
    {
        if (value is null)
            return false;

        var str = value as string;
        if (string.IsNullOrWhiteSpace(str))
            return false;

        str = str.Trim().ToUpper();
        // The length is checked before the letter swap, which is safe because each replacement
        // keeps the length unchanged.
        if (str.Length < 6 || str.Length > 12)
            return false;

        // Example: "а123вс" trims and uppercases to six characters, and its three Cyrillic letters
        // become A, B and C, giving "A123BC", which has no other characters and passes.
        str = str.Replace('А', 'A').Replace('В', 'B').Replace('Е', 'E')
            .Replace('К', 'K').Replace('М', 'M').Replace('Н', 'H')
            .Replace('О', 'O').Replace('Р', 'P').Replace('С', 'C')
            .Replace('Т', 'T').Replace('Х', 'X').Replace('У', 'Y');

        return !Regex.IsMatch(str, @"[^a-zA-Z0-9]");
    }
}
