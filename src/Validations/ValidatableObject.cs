/*
 * Wraps an observable value with a list of rules: Validate runs every rule against Value, collects
 * the messages of the failing ones into Errors and sets IsValid, raising change notifications for
 * a bound view. AddError lets callers append extra messages outside the rules.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalriVel.Validations;

public class ValidatableObject<T> : ObservableObject, IValidity
{
    private List<string> _errors;
    private bool _isValid;
    private T _value;

    public List<IValidationRule<T>> Validations { get; } = new();

    public List<string> Errors
    {
        get => _errors;
        private set => SetProperty(ref _errors, value);
    }

    public bool IsValid
    {
        get => _isValid;
        private set => SetProperty(ref _isValid, value);
    }

    public T Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    /// <summary>
    /// Starts valid with an empty error list, so nothing shows as wrong before the first Validate
    /// call.
    /// </summary>
    public ValidatableObject()
    {
        _isValid = true;
        _errors = new List<string>();
    }

    public bool Validate()
    {
        // Each call builds a new list, so SetProperty sees a different reference and raises the
        // Errors change even when the messages are unchanged.
        Errors = Validations?.Where(v => !v.Check(Value))?.Select(v => v.ValidationMessage)?.ToList() ??
                 new List<string>();

        IsValid = !Errors.Any();

        return IsValid;
    }

    /// <summary>
    /// Appends to the existing list in place and raises Errors by hand, since the reference does
    /// not change; IsValid is not updated here.
    /// </summary>
    public void AddError(string message)
    {
        _errors.Add(message);
        OnPropertyChanged("Errors");
    }
}
