/*
 * Composes HTML notification emails for registration, password resets and login-email changes, and
 * queues them instead of sending them. Each Construct method builds a body fragment, then
 * QueueEmail wraps it with a greeting, a sign-off and the shared EmailHelper template and saves it
 * as a Message row. The optional connection and transaction pass through to that save, so queuing
 * can join the caller's transaction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

using isys.Common.Data;

namespace Business
{
    public class EmailBuilder
    {
        /// <summary>
        /// licencedProducts must hold at least one product, because the first one supplies the
        /// subject, the activation link and the product the message is queued under. Activated
        /// users get their credentials and a login link for each product, and other users get a
        /// single confirmation link.
        /// </summary>
        public static void ConstructRegistrationEmail(List<Product> licencedProducts, User user, string password, ConnectionShuttle connection = null, System.Data.IDbTransaction transaction = null)
        {
            // Example: products named A and B give "Your email has been used to create an account
            // on A, B. ".
            string body = "Your email has been used to create an account on " + string.Join(", ", licencedProducts.Select(x => x.Name)) + ". ";
            if (user.IsActivated)
            {
                body += "Your login details can be found below. <br /><br />Email: " + WebUtility.HtmlEncode(user.Email) + "<br />Password: " + WebUtility.HtmlEncode(password);
                foreach (Product product in licencedProducts)
                {
                    body += "<p><a href='" + product.LoginURL + @"'>Login to " + product.Name + "</a></p>";
                }
            }
            else
            {
                body += "Confirm your registration by clicking the link below.<br />";
                // The token is appended directly to ActivationURL, so that URL must be ready to
                // take the token as its suffix.
                body += "<p><a href='" + licencedProducts.FirstOrDefault().ActivationURL + user.LinkToken + @"'>Confirm Account Registration</a></p>";
            }
            string subject = licencedProducts.FirstOrDefault().Name + " Account Registration";
            QueueEmail(user, licencedProducts.FirstOrDefault(), subject, body, connection, transaction);
        }

        public static void ConstructPasswordResetRequestEmail(Product product, User user, ConnectionShuttle connection = null, System.Data.IDbTransaction transaction = null)
        {
            string body = "You, or somebody on your behalf, has requested a password reset.<br />";
            body += "If you do not require a reset then please ignore this e-mail.<br /><br />";
            body += "If you do wish to reset your password, click the link below.<br /><br />";
            // As with activation, LinkToken is appended straight onto PasswordResetURL.
            body += "<a href='" + product.PasswordResetURL + user.LinkToken + @"'>Confirm Password Reset</a>";
            // The 1/2 and 2/2 subjects pair this request with the confirmation email that reports
            // the completed reset.
            string subject = "Password Change Request 1/2";
            QueueEmail(user, product, subject, body, connection, transaction);
        }

        public static void ConstructPasswordResetConfirmationEmail(Product product, User user, string password, ConnectionShuttle connection = null, System.Data.IDbTransaction transaction = null)
        {
            string body = "Your password has been reset. <br />You can now login using the following password:" + WebUtility.HtmlEncode(password) + "<br /><br />";
            body += "<a href='" + product.LoginURL + @"'>Login</a>";
            string subject = "Password Change Request 2/2";
            QueueEmail(user, product, subject, body, connection, transaction);
        }

        public static void ConstructPasswordChange(Product product, User user, string password, ConnectionShuttle connection = null, System.Data.IDbTransaction transaction = null)
        {
            string body = "Your password has been changed. <br />You can now login using the following password: " + WebUtility.HtmlEncode(password) + "<br /><br />";
            body += "<a href='" + product.LoginURL + @"'>Login</a>";
            string subject = "Password Change";
            QueueEmail(user, product, subject, body, connection, transaction);
        }

        public static void ConstructProfileEmailChange(Product product, User user, ConnectionShuttle connection = null, System.Data.IDbTransaction transaction = null)
        {
            string body = "An account registered to use " + product.Name + " has been updated with this email address.<br />You can now login using the email associated with this account.<br /><br />";
            body += "<a href='" + product.LoginURL + @"'>Login</a>";
            string subject = "Login Email Changed";
            QueueEmail(user, product, subject, body, connection, transaction);
        }

        private static void QueueEmail(User user, Product product, string subject, string body, ConnectionShuttle connection = null, System.Data.IDbTransaction transaction = null)
        {
            Message message = new Message(user.Id, product.Id, subject, ConstructEmail(product.Name, user.FirstName, subject, body, product.LogoURL));
            // Save inserts here because a new Message has key 0, and it returns the new key. A key
            // below 1 is treated as a failed insert and reported by throwing.
            message.Id = message.Save(connection, transaction);
            if (message.Id < 1)
                throw new System.Exception("Unable to save message");
        }

        private static string ConstructEmail(string productName, string recipientName, string title, string body, string productLogoSrc) 
        {
            string emailContent = string.Empty;
            // The greeting is left out when the first name is null. The name is HTML-encoded, but
            // body is inserted as it is because it already contains markup.
            if (recipientName != null)
                emailContent += "<p>Dear " + WebUtility.HtmlEncode(recipientName) + ",</p>";
            emailContent += "<p>" + body + "</p>";
            emailContent += "<p>Thank you for using " + productName + ".</p>";
            return EmailHelper.ConstructEmail(title, emailContent, productLogoSrc);
        }
    }
}
