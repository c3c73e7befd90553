using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface IDataFailureEmailSender
{
    /// <summary>
    /// The parameter is named Tenant here and tenant below, so named-argument calls differ between
    /// the two.
    /// </summary>
    Task<bool> SendConnectorFailureEmail(string toEmail, string Tenant, string connectorName, string errorMessage);
    Task<bool> SendCloudifierConnectorFailureEmail(string toEmail, string tenant, int cloudifierId, string cloudifierName, string connectorName, string errorMessage);
}
