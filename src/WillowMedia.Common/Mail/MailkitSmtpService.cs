/*
 * Builds a MIME message with a text part and, when htmlBody is set, an HTML part, then sends it
 * over a new SMTP client made for this call alone. The client connects, logs in only when a
 * username is set, sends, and then disconnects. No connection is kept between messages.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using WillowMedia.Common.IO;

namespace WillowMedia.Common.Mail
{
    public class MailkitSmtpService : ISmtpService
    {
        public virtual void SendMessage(ISmtpSettings settings, string to, string subject, string htmlBody, string textBody)
        {
            var message = new MimeMessage();
            // Parse throws on a malformed address, so a bad sender or recipient fails before any
            // connection opens.
            message.From.Add(MailboxAddress.Parse(settings.AddressFrom));
            message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject;
            message.Body = new BodyBuilder { TextBody = textBody, HtmlBody = htmlBody }.ToMessageBody();

            using (var client = new SmtpClient())
            {
                // With UseSSL, Auto lets MailKit choose between SSL and STARTTLS; without it,
                // nothing is encrypted.
                client.Connect(settings.Hostname, settings.Port, settings.UseSSL ? SecureSocketOptions.Auto : SecureSocketOptions.None);

                // Servers without authentication are used as they are.
                if (settings.Username.IsEmpty() == false)
                {
                    client.Authenticate(settings.Username, settings.Password);
                }

                client.Send(message);
                client.Disconnect(true);
            }
        }
    }
}
