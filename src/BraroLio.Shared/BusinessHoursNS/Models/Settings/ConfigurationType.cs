/*
 * Business hours settings configuration kind: either None or VCMS.
 */
namespace BraroLio.Shared.BusinessHoursNS.Models.Settings;

public enum ConfigurationType
{
    None,
    VCMS
}
