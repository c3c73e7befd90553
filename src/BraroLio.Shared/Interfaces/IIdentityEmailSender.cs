/*
 * Sends invitation, added-to-tenant and forgot-password emails to an address with the recipient's
 * first name. Each send asynchronously returns a bool.
 */
using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface IIdentityEmailSender
{
    Task<bool> SendInvitationEmail(string toEmail, string firstName, string tenant, string url);
    Task<bool> SendAddedToTenantEmail(string toEmail, string firstName, string tenant);
    Task<bool> SendForgotPasswordEmail(string toEmail, string firstName, string url);
}
