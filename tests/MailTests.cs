using System;
using System.Reflection;
using System.Threading;
using Xunit;

namespace TIFQueueProcessor.Tests
{
    public class MailTests : QueueTestBase
    {
        [Fact]
        public void SendMailDeliversMailWithUsernameTokenSyncAndAsync()
        {
            // GetMailService is private and static, so it is reached through reflection and
            // invoked with no target.
            var service = (MailService.MailService)typeof(TIFQueueProcessor)
                .GetMethod("GetMailService", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.Equal(MailService.Status.OK, service.SendMail("a@example.test", new[] { "b@example.test", "c@example.test" }, "Predmet", "Text", out int mailId));
            Assert.Equal("From: a@example.test\nTo: b@example.test, c@example.test\nUser: ESS\nSubject: Predmet\n\nText", LastMail());

            MailService.SendMailCompletedEventArgs completed = null;
            var done = new ManualResetEventSlim();
            service.SendMailCompleted += (sender, e) => { completed = e; done.Set(); };
            service.SendMailAsync("a@example.test", new[] { "b@example.test" }, "Async", "Text");

            Assert.True(done.Wait(10000));
            // The server numbers mails with one shared counter, and tests run one at a time, so
            // the asynchronous mail gets the next id.
            Assert.Equal(mailId + 1, completed.MailId);
            Assert.Contains("Subject: Async", LastMail());
        }

        [Fact]
        public void ProcessQueueMailsTechnicalSupportAndRethrows()
        {
            int queueId = Enqueue("G");
            // Writes a raw status id straight into the item's row so that the next pass fails
            // while handling it; the test only relies on that failure surfacing as an
            // InvalidCastException.
            Execute("UPDATE tif_queue SET tif_queue_status_id = 2 WHERE tif_queue_id = @p0", queueId);

            var e = Assert.Throws<InvalidCastException>(() => TIFQueueProcessor.ProcessQueue());

            string mail = LastMail();
            // The body starts with the exception's ToString text, which is the type name, a colon
            // and the message, so the stack trace that follows must name ProcessQueue.
            Assert.StartsWith("From: tifqueue@example.test\nTo: tech@example.test, tech2@example.test\nUser: ESS\nSubject: Chyba aplikace - TIFQueueProcessor\n\nSystem.InvalidCastException: " + e.Message, mail);
            Assert.Contains("TIFQueueProcessor.ProcessQueue", mail);
        }
    }
}
