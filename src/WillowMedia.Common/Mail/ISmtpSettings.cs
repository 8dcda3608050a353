/*
 * Connection and sender details that an SMTP service reads to send one message.
 */
namespace WillowMedia.Common.Mail
{
    public interface ISmtpSettings
    {
        string Hostname { get; }
        int Port { get; }
        bool UseSSL { get; }
        string Username { get; }
        string Password { get; }
        string AddressFrom { get; }
    }
}
