/*
 * Checks the three EmailMessenger sweeps, both against a local netDumbster SMTP server on the
 * configured port and with no server at all. Each test queues Message rows with a chosen
 * SendAttempts through Queue, runs one sweep, then reads the rows back with Read. It checks which
 * rows were sent, which were left alone, and how SendAttempts, DateSent and Status changed.
 * SendUnsent takes messages with no attempts, SendFailed those with one to five, and
 * SendFailedOverFive those with six to nine.
 */
using System.Configuration;
using System.Linq;

using Business;
using Business.ProcessorObjects;

using isys.Common.Data;

using netDumbster.smtp;

using UserDirectoryRPC;

using Xunit;

namespace UserDirectory.Tests
{
    public class EmailMessengerTests : DatabaseTest
    {
        /// <summary>
        /// Read once from app settings, and each test starts its SMTP server on this port.
        /// </summary>
        private static readonly int SmtpPort = int.Parse(ConfigurationManager.AppSettings["SmtpPort"]);

        [Fact]
        public void SendUnsentSendsEachQueuedMailAndRecordsABadAddress()
        {
            // Registering queues a mail to the new user, and that mail is the single unsent
            // message found on the next line.
            User.Register(new DirectoryUser { ProductCode = "APP", Email = "ann@example.com", FirstName = "Ann", Password = "secret1" }, new DirectoryResponse());
            int queued = Message.GetUnsent().Single().Id;
            // The mail library rejects this address, so the attempt is counted and Status records
            // an invalid-character error.
            Message bad = Queue("bad address@@", 0);
            // This message has already been tried once, so SendUnsent leaves it alone and its
            // count stays at 1.
            Message tried = Queue("cy@example.com", 1);

            using (SimpleSmtpServer server = SimpleSmtpServer.Start(SmtpPort))
            {
                EmailMessenger.SendUnsent();

                // Only Ann's mail arrives: the bad address fails before sending, and cy's message
                // is never picked up.
                SmtpMessage mail = server.ReceivedEmail.Single();
                Assert.Equal("ann@example.com", mail.ToAddresses.Single().ToString());
                Assert.Contains("\"APP Product\" <noreply@localhost>", mail.Headers["From"]);
                Assert.Contains("Content-Type: text/html", mail.Data);
                Assert.Contains("Dear Ann", mail.MessageParts[0].BodyData);
            }
            Message sent = Read(queued);
            // A successful send sets DateSent, writes the address into Status and counts the
            // attempt.
            Assert.NotNull(sent.DateSent);
            Assert.Equal("Mail sent to: ann@example.com", sent.Status);
            Assert.Equal(1, sent.SendAttempts);
            Message failed = Read(bad.Id);
            Assert.Null(failed.DateSent);
            Assert.Equal(1, failed.SendAttempts);
            Assert.Contains("invalid character", failed.Status);
            Assert.Equal(1, Read(tried.Id).SendAttempts);
        }

        [Fact]
        public void SendFailedRetriesOneToFiveAttempts()
        {
            Message unsent = Queue("ann@example.com", 0);
            Message five = Queue("bob@example.com", 5);
            Message six = Queue("cy@example.com", 6);

            using (SimpleSmtpServer server = SimpleSmtpServer.Start(SmtpPort))
            {
                EmailMessenger.SendFailed();

                // Only the message with five attempts is sent, because 0 and 6 lie outside this
                // sweep's range.
                Assert.Equal("bob@example.com", server.ReceivedEmail.Single().ToAddresses.Single().ToString());
            }
            // Sending raises the count from 5 to 6 and also sets DateSent.
            Assert.Equal(6, Read(five.Id).SendAttempts);
            Assert.NotNull(Read(five.Id).DateSent);
            Assert.Equal(0, Read(unsent.Id).SendAttempts);
            Assert.Equal(6, Read(six.Id).SendAttempts);
        }

        [Fact]
        public void SendFailedOverFiveRetriesSixToNineAttempts()
        {
            Message five = Queue("ann@example.com", 5);
            Message nine = Queue("bob@example.com", 9);
            Message ten = Queue("cy@example.com", 10);

            using (SimpleSmtpServer server = SimpleSmtpServer.Start(SmtpPort))
            {
                EmailMessenger.SendFailedOverFive();

                // Of the counts 5, 9 and 10, only 9 lies within six to nine.
                Assert.Equal("bob@example.com", server.ReceivedEmail.Single().ToAddresses.Single().ToString());
            }
            Assert.Equal(10, Read(nine.Id).SendAttempts);
            Assert.Equal(5, Read(five.Id).SendAttempts);
            Assert.Equal(10, Read(ten.Id).SendAttempts);
        }

        [Fact]
        public void WithNoServerTheMessagesMoveToTheFailedQueue()
        {
            Message ann = Queue("ann@example.com", 0);
            Message bob = Queue("bob@example.com", 0);

            // No server is started here, so every send fails.
            EmailMessenger.SendUnsent();

            Assert.Empty(Message.GetUnsent());
            // Both messages moved from the unsent list to the failed list. Sorting by Id keeps the
            // comparison independent of list order.
            Assert.Equal(new[] { ann.Id, bob.Id }, Message.GetFailed().Select(x => x.Id).OrderBy(x => x));
            Message failed = Read(ann.Id);
            Assert.Null(failed.DateSent);
            Assert.Equal(1, failed.SendAttempts);
            Assert.Equal("Failure sending mail.", failed.Status);
        }

        private Message Queue(string email, int sendAttempts)
        {
            // Each message gets its own user, so every message can have a different recipient
            // address.
            User user = new User("Ann", "Lee", email, null);
            user.Id = user.Save();
            // SendAttempts is set before Save, so the row starts inside the sweep range the test
            // needs.
            Message message = new Message(user.Id, App.Id, "Subject", "<p>Body</p>") { SendAttempts = sendAttempts };
            message.Id = message.Save();
            return message;
        }

        private static Message Read(int id)
        {
            // Reads the row by Id directly through the data layer instead of through Message's own
            // lookups.
            return DataLayer.GetDataLayer.GetObject<Message>(parameterList: new DataParameter("Id", id));
        }
    }
}
