/*
 * Holds one shared status 400 error result for actions the license does not allow.
 */
using BraroLio.Shared.DTOs;

namespace BraroLio.Shared.Statics;

public static class Errors
{
    public static readonly ErrorResultDTO LicenseError = new ErrorResultDTO(400, "The license needs to be upgraded to execute this action, please contact the system administrator", "LICENSE_ERROR");
}
