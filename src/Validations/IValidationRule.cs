/*
 * Declares a single generic check with its message, and a simple validity flag.
 */
namespace RalriVel.Validations;

public interface IValidationRule<T>
{
    string ValidationMessage { get; set; }

    bool Check(T value);
}

public interface IValidity
{
    bool IsValid { get; }
}
