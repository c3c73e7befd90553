/*
 * Holds a department's name, two identifiers and its country code.
 */
namespace BraroLio.Shared.BusinessHoursNS.Models;

public class BusinessHoursDepartment
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string DepartmentId { get; set; }
    public string CountryCode { get; set; }
}
