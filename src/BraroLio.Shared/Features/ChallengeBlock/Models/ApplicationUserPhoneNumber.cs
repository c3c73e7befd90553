using BraroLio.Shared.Database.Models.Identity;

namespace BraroLio.Shared.Features.ChallengeBlock.Models;

/// <summary>
/// A phone number of a user
/// </summary>
public class ApplicationUserPhoneNumber
{
    /// <summary>
    /// Unique identifier
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Id of the user the phone number belongs to
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// The user the phone number belongs to
    /// </summary>
    public ApplicationUser User { get; set; }

    /// <summary>
    /// Id of the phone number type
    /// </summary>
    public int PhoneNumberTypeId { get; set; }

    /// <summary>
    /// The phone number type
    /// </summary>
    public PhoneNumberType PhoneNumberType { get; set; }
}
