using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

/// <summary>
/// Marks a property as required when another property equals any of several values; it can be
/// applied more than once to one property.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public class RequiredIfInAttribute : ValidationAttribute
{
    string PropertyName { get; set; }
    object[] DesiredValues { get; set; }
    public bool AllowEmptyStrings { get; set; }
    private readonly RequiredAttribute _required;

    // Each instance is its own TypeId, so the Validator keeps every one applied to a property.
    public override object TypeId => this;

    public RequiredIfInAttribute(string propertyName, params object[] desiredValues)
    {
        PropertyName = propertyName;
        // A null params array becomes an empty array, so no value ever matches and validation
        // always passes.
        DesiredValues = desiredValues ?? [];
        // AllowEmptyStrings is still false while the constructor runs, because attribute named
        // arguments are set after it; it is copied again before each check.
        _required = new RequiredAttribute
        {
            AllowEmptyStrings = AllowEmptyStrings
        };
    }

    protected override ValidationResult? IsValid(object? userValue, ValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Get the model this attribute is applied to
        object instance = context.ObjectInstance;        

        // Get the value of the specified property
        PropertyInfo? property = instance.GetType().GetProperty(PropertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // Unlike RequiredIfAttribute, a property name that is not found passes validation instead
        // of throwing.
        if (property == null) {
            return ValidationResult.Success; // Property not found, skip validation
        }

        // Non-public instance properties are found as well, so the controlling property need not
        // be public.
        object? propertyValue = property.GetValue(instance);

        // Check if propertyValue matches any of the desired values
        bool match = DesiredValues.Any(d => Equals(d, propertyValue));

        // If no match, validation passes
        if (!match)
        {
            return ValidationResult.Success;
        }

        // Copied here because the AllowEmptyStrings named argument is only set after the
        // constructor has run.
        _required.AllowEmptyStrings = AllowEmptyStrings;

        // Validate the current property
        if (!_required.IsValid(userValue))
        {
            // Without an explicit message, the standard format is used with the display name,
            // falling back to the member name and then a fixed label.
            return new ValidationResult(
                string.IsNullOrWhiteSpace(ErrorMessage)
                    ? FormatErrorMessage(context.DisplayName ?? context.MemberName ?? "This field")
                    : ErrorMessage);
        }

        return ValidationResult.Success;
    }
}
