/*
 * Fixed connector and data structure ids for business hours, plus the general hours key. Both the
 * connector and the Poli list data structure use id 0.
 */
namespace BraroLio.Shared.BusinessHoursNS;

public static class BusinessHoursConstants
{
    public const int BusinessHoursConnectorId = 0;
    public const int PoliListConnectorDataStructureId = 0;
    public const int BusinessHoursConnectorDataStructureId = 1;
    public const string GeneralBusinessHoursPoliId = "basis";
}
