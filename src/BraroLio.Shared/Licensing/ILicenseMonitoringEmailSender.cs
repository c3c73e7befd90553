/*
 * Sends license warning and expired notices to an address, returning success asynchronously; dates
 * arrive preformatted.
 */
namespace BraroLio.Shared.Licensing;
public interface ILicenseMonitoringEmailSender
{
    Task<bool> SendLicenseExpirationNoticeEmail(string toEmail, string tenant, string expirationDate, string expirationDays);
    Task<bool> SendLicenseExpiredNoticeEmail(string toEmail, string tenant, string expirationDate);
}
