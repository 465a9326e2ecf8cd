/*
 * Validation rule passing a string made only of digits whose length equals ValidationLength, with
 * a message built from that length.
 */
using System.Text.RegularExpressions;

namespace RalriVel.Validations;

public class IsTrueSMSCodeRule<T> : IValidationRule<T>
{
    public string ValidationMessage
    {
        get
        {
            // The message picks a Russian plural ending from the last digit: ValidationLength 1
            // gives "1 цифра", 4 gives "4 цифры", and 6 gives "6 цифр".
            if (ValidationLength % 10 == 1)
                return $"{ValidationLength} цифра";
            if (ValidationLength % 10 < 5)
                return $"{ValidationLength} цифры";
            return $"{ValidationLength} цифр";
        }
        // Assignments are discarded, so the message always follows ValidationLength.
        set
        {
        }
    }

    public int ValidationLength { get; set; }

    public bool Check(T value)
    {
        if (value is null)
            return false;

        var str = value as string;
        if (string.IsNullOrWhiteSpace(str))
            return false;

        // Only digits and exactly ValidationLength of them.
        return Regex.IsMatch(str, @"^[0-9]+$") && str.Length == ValidationLength;
    }
}
