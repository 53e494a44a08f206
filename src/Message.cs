/*
 * Maps rows of the Message table, which serves as an outgoing email queue. Messages start unsent
 * with DateCreated set to now, and the three static queries select them by send-attempt count.
 * Those queries join the User and Product tables so that recipient and product details load with
 * each message.
 */
using System;
using System.Collections.Generic;

using isys.Common.Data;
using isys.Common.Data.DataAttributes;

namespace Business
{
    [TableMapping("Message")]
    public class Message : CRUDable
    {
        /// <summary>
        /// Archived 'N' marks the row as live, matching the 'N' filter that the lookup methods in
        /// this module use.
        /// </summary>
        public Message()
        {
            this.DateCreated = DateTime.UtcNow;
            this.Archived = 'N';
        }

        public Message(int userId, int productId, string subject, string body) : this()
        {
            this.UserId = userId;
            this.ProductId = productId;
            this.Subject = subject;
            this.Body = body;
        }

        [DataMapping("Id")]
        [TableUniqueKey]
        public int Id { get; set; }
        [DataMapping("UserId", true)]
        public int UserId { get; set; }
        [DataMapping("ProductId", true)]
        public int ProductId { get; set; }
        [DataMapping("Subject", true)]
        public string Subject { get; set; }
        [DataMapping("Body", true)]
        public string Body { get; set; }
        [DataMapping("DateCreated", true)]
        public DateTime DateCreated { get; set; }
        [DataMapping("DateSent", true)]
        public DateTime? DateSent { get; set; }
        [DataMapping("SendAttempts", true)]
        public int SendAttempts { get; set; }
        [DataMapping("Status", true)]
        public string Status { get; set; }
        [DataMapping("Archived", true)]
        public char Archived { get; set; }
        /// <summary>
        /// These mappings carry a table name and are filled from the joined User and Product rows
        /// that Joins supplies.
        /// </summary>
        [DataMapping("FirstName", true, false, "User")]
        public string RecipientFirstName { get; set; }
        [DataMapping("LastName", true, false, "User")]
        public string RecipientLastName { get; set; }
        [DataMapping("Email", true, false, "User")]
        public string RecipientEmail { get; set; }
        [DataMapping("Name", true, false, "Product")]
        public string ProductName { get; set; }
        [DataMapping("LogoURL", true, false, "Product")]
        public string ProductLogo { get; set; }

        public static List<Message> GetUnsent()
        {
            // Never attempted: no DateSent and zero attempts.
            string criteria = "WHERE Message.DateSent IS NULL AND Message.SendAttempts = 0";
            return DataLayer.GetDataLayer.GetObjectListJoin<Message>(null, null, criteria, Joins());
        }

        public static List<Message> GetFailed()
        {
            // Retry band: unsent messages with one to five attempts.
            string criteria = "WHERE Message.DateSent IS NULL AND (Message.SendAttempts > 0 AND Message.SendAttempts <= 5)";
            return DataLayer.GetDataLayer.GetObjectListJoin<Message>(null, null, criteria, Joins());
        }

        public static List<Message> GetFailedOverFive()
        {
            // Unsent messages with six to nine attempts. A message that reaches ten attempts
            // matches none of the three queries.
            string criteria = "WHERE Message.DateSent IS NULL AND (Message.SendAttempts > 5 AND Message.SendAttempts < 10)";
            return DataLayer.GetDataLayer.GetObjectListJoin<Message>(null, null, criteria, Joins());
        }

        /// <summary>
        /// These are inner joins, so a message whose user or product row is missing is left out of
        /// every query result.
        /// </summary>
        private static List<JoinParameters> Joins()
        {
            return new List<JoinParameters>
            {
                new JoinParameters("Message", "UserId", "User", "Id", JoinParameters.JoinType.Inner),
                new JoinParameters("Message", "ProductId", "Product", "Id", JoinParameters.JoinType.Inner)
            };
        }
    }
}
