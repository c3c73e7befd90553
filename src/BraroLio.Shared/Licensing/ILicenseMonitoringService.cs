/*
 * Exposes one Initialize entry point for license monitoring.
 */
namespace BraroLio.Shared.Licensing;
public interface ILicenseMonitoringService
{
    void Initialize();
}
