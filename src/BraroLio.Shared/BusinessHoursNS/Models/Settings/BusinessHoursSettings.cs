/*
 * Stores a tenant's business-hours configuration type with a loose dictionary of extra properties.
 */
using Finbuckle.MultiTenant;

namespace BraroLio.Shared.BusinessHoursNS.Models.Settings;

[MultiTenant]
public class BusinessHoursSettings
{
    public int Id { get; set; }
    public ConfigurationType ConfigurationType { get; set; }
    public Dictionary<string, object>? Properties { get; set; }
}
