/*
 * Settable SMTP connection and sender details that are passed to an ISmtpService as ISmtpSettings;
 * Create returns an empty instance to fill in.
 */
namespace WillowMedia.Common.Mail
{
    public class SmtpSettings : ISmtpSettings
    {
        public string Hostname { get; set; }
        public int Port { get; set; }
        public bool UseSSL { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AddressFrom { get; set; }

        public static SmtpSettings Create()
        {
            return new SmtpSettings();
        }
    }
}
