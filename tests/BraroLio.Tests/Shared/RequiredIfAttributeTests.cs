/*
 * Validates a Contact model carrying RequiredIf and RequiredIfIn through the DataAnnotations
 * Validator. The tests check that a property is required only while Kind equals one of the
 * attribute's values. Invalid runs validation and maps each error message to the property it
 * mentions.
 */
using System.ComponentModel.DataAnnotations;
using Xunit;

namespace BraroLio.Tests.Shared;

public class RequiredIfAttributeTests
{
    private class Contact
    {
        public string Kind { get; set; }

        [RequiredIf(nameof(Kind), "mail")]
        public string Address { get; set; }

        /// <summary>
        /// Listing null among the values makes a null Kind require Phone as well.
        /// </summary>
        [RequiredIfIn(nameof(Kind), null, "sms", "call")]
        public string Phone { get; set; }

        /// <summary>
        /// The attribute can be applied twice to one property, and each instance is checked on its
        /// own.
        /// </summary>
        [RequiredIfIn(nameof(Kind), "post")]
        [RequiredIfIn(nameof(Kind), "parcel")]
        public string Zip { get; set; }
    }

    // The attributes name the member only in their messages, e.g. "Address is required.".
    private static string[] Invalid(Contact contact)
    {
        var results = new List<ValidationResult>();
        // validateAllProperties: true makes the Validator evaluate every property attribute, not
        // only the Required ones.
        Validator.TryValidateObject(contact, new ValidationContext(contact), results, validateAllProperties: true);
        // First throws if a message names none of the three properties.
        return results.Select(x => new[] { "Address", "Phone", "Zip" }.First(x.ErrorMessage.Contains)).ToArray();
    }

    [Fact]
    public void Validator_RequiresAFieldOnlyWhenItsConditionHolds()
    {
        // An address of only whitespace counts as missing, and Phone is not required when Kind is
        // "mail".
        Assert.Equal(["Address"], Invalid(new Contact { Kind = "mail", Address = " ", Phone = "1" }));
        Assert.Empty(Invalid(new Contact { Kind = "mail", Address = "a@b.c" }));
    }

    [Theory]
    [InlineData("call", "", true)]
    [InlineData(null, null, true)]
    [InlineData("call", "0171", false)]
    [InlineData("fax", null, false)]
    public void RequiredIfIn_MatchesAnyOfItsValues(string kind, string phone, bool phoneInvalid)
    {
        Assert.Equal(phoneInvalid, Invalid(new Contact { Kind = kind, Phone = phone }).Contains("Phone"));
    }

    [Fact]
    public void RequiredIfIn_AppliedTwice_ChecksEachOfThem()
    {
        Assert.Equal(["Zip"], Invalid(new Contact { Kind = "post" }));
        Assert.Equal(["Zip"], Invalid(new Contact { Kind = "parcel" }));
        Assert.Empty(Invalid(new Contact { Kind = "parcel", Zip = "1000" }));
    }
}
