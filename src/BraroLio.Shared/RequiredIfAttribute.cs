/*
 * Makes a property required only when another named property on the same object equals a given
 * value, or is null when the given value is null.
 */
using System;
using System.ComponentModel.DataAnnotations;

[AttributeUsage(AttributeTargets.Property)]
public class RequiredIfAttribute : RequiredAttribute
{
    string PropertyName { get; set; }
    object DesiredValue { get; set; }

    public RequiredIfAttribute(string propertyName, object desiredValue)    {
        PropertyName = propertyName;
        DesiredValue = desiredValue;
    }

    protected override ValidationResult? IsValid(object? value, ValidationContext context)    {
        // A non-null value that is not a string, or a string with non-whitespace text, passes
        // without reading the other property.
        if (value != null &&
         ((value is string s && !string.IsNullOrWhiteSpace(s)) ||
         value is not string))  return ValidationResult.Success;  // Not required

        // Get the model this attribute is applied to
        object instance = context.ObjectInstance;

        // GetProperty finds only public properties of the runtime type; if none matches, an
        // ArgumentException is thrown.
        object? propertyValue = (instance.GetType().GetProperty(PropertyName) ?? throw new ArgumentException($"Property '{PropertyName}' not found on type '{instance.GetType().Name}'")).GetValue(instance);

        // Without a custom ErrorMessage, the message is the member name followed by " is
        // required.".
        return (DesiredValue == null ? propertyValue == null : DesiredValue.Equals(propertyValue)) ?
        new ValidationResult(ErrorMessage ?? context.MemberName + " is required.")
        : ValidationResult.Success;
    }
}
