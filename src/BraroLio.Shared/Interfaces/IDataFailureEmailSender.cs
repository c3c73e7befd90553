/*
 * Contract for emailing a connector failure, given recipient, tenant, connector name and error
 * message.
 */
using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface IDataFailureEmailSender
{
    Task<bool> SendConnectorFailureEmail(string toEmail, string tenant, string connectorName, string errorMessage);
    /// <summary>
    /// Also takes a cloudifier id and name.
    /// </summary>
    Task<bool> SendCloudifierConnectorFailureEmail(string toEmail, string tenant, int cloudifierId, string cloudifierName, string connectorName, string errorMessage);
}
