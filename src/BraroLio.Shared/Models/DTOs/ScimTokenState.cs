namespace BraroLio.Shared.Models.DTOs;
/// <summary>
/// Valid is pinned to 0, so an unset value reads as Valid. Inactive and Revoked follow as 1 and 2.
/// </summary>
public enum ScimTokenState
{
    /// <summary>
    /// The token is valid
    /// </summary>
    Valid = 0,

    /// <summary>
    /// The token is inactive
    /// </summary>
    Inactive,

    /// <summary>
    /// The token has been revoked
    /// </summary>
    Revoked
}
