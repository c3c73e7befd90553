using BraroLio.Shared.BusinessHoursNS.Models;
using Finbuckle.MultiTenant;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// Model for a business hours configuration
/// </summary>
[MultiTenant]
public class BusinessHours
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// Name of the configuration
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Department id
	/// </summary>
	public string DepartmentId { get; set; }

	/// <summary>
	/// Business hours for each day of the week
	/// </summary>
	/// <remarks>
	/// Should contain an entry for each day of the week (at least Sunday to Saturday)
	/// </remarks>
	public List<BusinessHoursPerDay> Week { get; set; }

	/// <summary>
	/// Deviations from the normal business hours configuration
	/// </summary>
	public List<BusinessHoursDeviation> Deviations { get; set; }

	/// <summary>
	/// Code for national holidays
	/// </summary>
	/// <remarks>
	/// 2 digit code, i.e. "DE" for germany, "GB" for United Kingdom, "US" for United States
	/// </remarks>
	public string CountryCode { get; set; }

	/// <summary>
	/// If set to true, the configuration is a general business hours configuration, and the department id means that the department inherits the general business hours
	/// </summary>
	public bool IsGeneral { get; set; }

	/// <summary>
	/// If set to true, the configuration is the default configuration
	/// </summary>
	/// <remarks>
	/// Only one configuration can be the default configuration
	/// </remarks>
	public bool IsDefault { get; set; }
}
