/*
 * Sends stored Message records by email in three batches: unsent, failed, and failed more than
 * five times, each chosen by its own Message query. A public method returns without logging when
 * its query is empty. Otherwise it logs the count and passes the list to SendEmails, which sends
 * and saves each message.
 */
using ISYSLogging;
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Business.ProcessorObjects
{
    public class EmailMessenger
    {
        #region Static Methods

        public static void SendUnsent()
        {
            var messages = Message.GetUnsent();

            if (messages.Count == 0)
                return;

            ISYSLog.Debug(string.Format("Sending unsent messages: ({0})", messages.Count), nameof(SendUnsent));

            SendEmails(messages, "unsent messages");
        }
        public static void SendFailed()
        {
            var messages = Message.GetFailed();

            if (messages.Count == 0)
                return;

            ISYSLog.Debug(string.Format("Resending failed messages: ({0})", messages.Count), nameof(SendFailed));

            SendEmails(messages, "failed messages");
        }
        public static void SendFailedOverFive()
        {
            var messages = Message.GetFailedOverFive();

            if (messages.Count == 0)
                return;

            ISYSLog.Debug(string.Format("Resending messages that failed more than 5 times: ({0})", messages.Count), nameof(SendFailedOverFive));

            SendEmails(messages, "messages that failed more than 5 times");
        }
        private static void SendEmails(List<Message> messages, string finMessage)
        {
            // Messages are sent concurrently, and Parallel.ForEach returns only after every
            // iteration ends, so the closing log follows all sends.
            Parallel.ForEach(messages, msg =>
            {
                // Errors are caught for each message, so one failed send does not stop the rest.
                try
                {
                    // Send mail.
                    EmailHelper.SendEmail(new MailAddress(msg.RecipientEmail), msg.Subject, msg.Body, msg.ProductName);

                    // Update fields.
                    msg.DateSent = DateTime.UtcNow;
                    msg.Status = "Mail sent to: " + msg.RecipientEmail;

                    ISYSLog.Info(msg.Status, nameof(SendEmails));
                }
                catch (Exception ex)
                {
                    ISYSLog.Exception(ex.Message, nameof(SendEmails), ex);
                    // On failure DateSent is left unchanged, and Status holds the exception text
                    // instead of the recipient.
                    msg.Status = ex.Message;
                }

                // The attempt count goes up on success and failure alike, and the message is saved
                // either way, with Id taken from the Save result.
                msg.SendAttempts++;
                msg.Id = msg.Save();
            });

            ISYSLog.Info("Finished sending " + finMessage, nameof(SendEmails));
        }

        #endregion
    }
}
