using System.Configuration;
using System.Net;
using System.Net.Mail;

namespace Business
{
    /// <summary>
    /// Builds the HTML e-mail and sends it through the SMTP server named by the SmtpHost and SmtpPort settings,
    /// from the EmailFrom address.
    /// </summary>
    public class EmailHelper
    {
        public static string ConstructEmail(string title, string content, string logoSrc)
        {
            string email = "<html><body>";
            if (!string.IsNullOrWhiteSpace(logoSrc))
                email += "<p><img src='" + WebUtility.HtmlEncode(logoSrc) + "' alt='' /></p>";
            email += "<h2>" + WebUtility.HtmlEncode(title) + "</h2>" + content;
            return email + "</body></html>";
        }

        /// <summary>
        /// Sent from the configured address under the product's name; throws when the server refuses or cannot be
        /// reached.
        /// </summary>
        public static void SendEmail(MailAddress to, string subject, string body, string productName)
        {
            MailAddress from = new MailAddress(ConfigurationManager.AppSettings["EmailFrom"], productName);
            using (MailMessage message = new MailMessage(from, to) { Subject = subject, Body = body, IsBodyHtml = true })
            using (SmtpClient client = new SmtpClient(ConfigurationManager.AppSettings["SmtpHost"], int.Parse(ConfigurationManager.AppSettings["SmtpPort"])))
            {
                client.Send(message);
            }
        }

        public static bool ValidateEmail(string email)
        {
            MailAddress address;
            return MailAddress.TryCreate(email, out address) && address.Address == email.Trim();
        }
    }
}
