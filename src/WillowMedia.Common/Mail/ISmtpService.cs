namespace WillowMedia.Common.Mail
{
    public interface ISmtpService
    {
        /// <summary>
        /// Sends one message to one recipient; the HTML part is left out when htmlBody is null.
        /// </summary>
        void SendMessage(ISmtpSettings settings, string to, string subject, string htmlBody, string textBody);
    }
}
