/*
 * Email delivery choices: None, SendGrid or SMTP, numbered 0 to 2.
 */
namespace BraroLio.Shared.Models
{
    public enum EmailSendType { None, Sendgrid, Smtp }
}
