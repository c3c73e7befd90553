namespace BraroLio.Shared.Features.ChallengeBlock.Models;

/// <summary>
/// A type of phone number, e.g. mobile
/// </summary>
public class PhoneNumberType
{
    /// <summary>
    /// Unique identifier
    /// </summary>
    public int Id { get; set; }
}
