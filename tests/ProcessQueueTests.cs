/*
 * These tests drive ProcessQueue one pass at a time against the database and the folder transport.
 * Each test plays the TIF backend by dropping .response, .error or .fatal files next to the item's
 * .request file. Instead of waiting, a test moves last_send_attempt back in time. Together the
 * tests pin down four things: sending order within a group, retry after a failed send, the
 * response timeout, and how backend error codes are counted until an item is FAILED and business
 * support is mailed.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TIFQueueProcessor.Tests
{
    public class ProcessQueueTests : QueueTestBase
    {
        /// <summary>Plays the TIF backend: answers the item's last sent request with a file.</summary>
        private static void Answer(int queueId, string extension, string text) =>
            File.WriteAllText(Path.Combine(ExchangeFolder, Item(queueId)["msgid"] + extension), text);

        /// <summary>
        /// Makes the processor see the given number of seconds as already elapsed since the last
        /// send. The later tests use 61 to get past the retry wait and 45 to get past the response
        /// timeout.
        /// </summary>
        private static void MoveLastAttemptBack(int queueId, int seconds) =>
            Execute("UPDATE tif_queue SET last_send_attempt = last_send_attempt - @p1 * interval '1 second' WHERE tif_queue_id = @p0", queueId, seconds);

        [Fact]
        public void ProcessQueueSendsOldestItemOfGroupUntilItSucceeds()
        {
            // Both items share group G, so only the older one may be sent while it is unfinished.
            int first = Enqueue("G"), second = Enqueue("G");

            TIFQueueProcessor.ProcessQueue();

            var item = Item(first);
            // On the first send, send_attempt_count comes back as the decimal 1, and
            // first_send_attempt equals last_send_attempt.
            Assert.Equal(new object[] { "WAITING_FOR_RESPONSE", 1m, item["last_send_attempt"] },
                new[] { "status_code", "send_attempt_count", "first_send_attempt" }.Select(c => item[c]));
            var request = XElement.Load(Path.Combine(ExchangeFolder, item["msgid"] + ".request"));
            // The stub connector writes the request XML as the text content of its own request
            // element, so Value gives back the serialized request unchanged.
            Assert.Equal(new[] { "CIS", "UpdateGroup", "1.0", (string)item["uuid"], "<request><group>G</group></request>" },
                new[] { "serviceSystem", "serviceName", "serviceVersion", "uuid" }.Select(a => request.Attribute(a).Value).Concat(new[] { request.Value }));
            Assert.True(Guid.TryParse((string)item["uuid"], out _));

            // Without an answer, the second pass leaves the younger item WAITING because the
            // group's oldest item is still unfinished.
            TIFQueueProcessor.ProcessQueue();
            Assert.Equal("WAITING", Item(second)["status_code"]);

            Answer(first, ".response", "<response>OK</response>");
            // One pass both takes the first item's response and sends the group's next item.
            TIFQueueProcessor.ProcessQueue();
            Assert.Equal("SUCCESS", Item(first)["status_code"]);
            Assert.Equal("<response>OK</response>", Item(first)["response"]);
            Assert.Equal("WAITING_FOR_RESPONSE", Item(second)["status_code"]);
        }

        [Fact]
        public void FailedSendIsRetriedAfterSendTimeWithSameUuid()
        {
            int queueId = Enqueue("G");
            // With the exchange folder gone, the stub's Send cannot write its .request file. The
            // finally block recreates the folder so that later tests still have it.
            Directory.Delete(ExchangeFolder, true);
            try
            {
                TIFQueueProcessor.ProcessQueue();
            }
            finally
            {
                Directory.CreateDirectory(ExchangeFolder);
            }

            var item = Item(queueId);
            Assert.Equal(new object[] { "WAITING", "ESSK_TIF_SENDREQUESTEXCEPTION" }, new[] { item["status_code"], item["error_code"] });
            // The stored error text carries the exception message, which names the missing folder.
            Assert.Contains(ExchangeFolder, (string)item["error"]);
            Assert.Contains(DbAccess.GetTifCISErrors().AsEnumerable(), r => (string)r["ERROR_CODE"] == "ESSK_TIF_SENDREQUESTEXCEPTION");

            TIFQueueProcessor.ProcessQueue();
            // An immediate second pass does not resend, because the retry wait has not passed.
            Assert.Equal("WAITING", Item(queueId)["status_code"]);

            MoveLastAttemptBack(queueId, 61);
            TIFQueueProcessor.ProcessQueue();
            Assert.Equal("WAITING_FOR_RESPONSE", Item(queueId)["status_code"]);
            // A retried send keeps the uuid that the item was given first.
            Assert.Equal(item["uuid"], Item(queueId)["uuid"]);
        }

        [Fact]
        public void MissingResponseTimesOut()
        {
            int queueId = Enqueue("G");
            TIFQueueProcessor.ProcessQueue();
            // Two passes with no answer leave the item waiting, because the timeout has not passed
            // yet.
            TIFQueueProcessor.ProcessQueue();
            Assert.Equal("WAITING_FOR_RESPONSE", Item(queueId)["status_code"]);

            MoveLastAttemptBack(queueId, 45);
            TIFQueueProcessor.ProcessQueue();

            var item = Item(queueId);
            // A timeout puts the item back to WAITING, and its error text has the form "[code] -
            // text".
            Assert.Equal(new object[] { "WAITING", "ESSK_TIF_QUEUE_TIMEOUT", "[ESSK_TIF_QUEUE_TIMEOUT] - Response timeout" },
                new[] { item["status_code"], item["error_code"], item["error"] });
        }

        [Fact]
        public void BackendErrorsAreRetriedUntilTheirCodeReachesMaxSendAttempts()
        {
            // Gives group 10 a name, which the business mail's subject later shows.
            Execute("INSERT INTO mnozinovy_subjekt VALUES (10, 'Skupina 10')");
            int queueId = Enqueue("GCCID=10", 10);
            TIFQueueProcessor.ProcessQueue();

            // G1: the code inside error:errorCode. A code met for the first time resets the count.
            Answer(queueId, ".error", "<error:errorCode>Chyba [ESSK_CIS_TEST_G1] v CIS</error:errorCode>");
            TIFQueueProcessor.ProcessQueue();
            var item = Item(queueId);
            Assert.Equal(new object[] { "WAITING", "ESSK_CIS_TEST_G1", 0m }, new[] { item["status_code"], item["error_code"], item["send_attempt_count"] });
            // The stored error text starts with the exception type name followed by the backend's
            // text.
            Assert.Contains("InvocationBackendException: <error:errorCode>", (string)item["error"]);

            // G3: no code in the text, so the trailing InvocationBackendException code; it differs, so the count is reset.
            MoveLastAttemptBack(queueId, 61);
            TIFQueueProcessor.ProcessQueue();
            // The resend after the wait counts as attempt 1.
            Assert.Equal(1m, Item(queueId)["send_attempt_count"]);
            Answer(queueId, ".fatal", "Backend down");
            TIFQueueProcessor.ProcessQueue();
            item = Item(queueId);
            Assert.Equal(new object[] { "WAITING", "ESSK_TIF_INVOCATIONBACKENDEXCEPTION", 0m }, new[] { item["status_code"], item["error_code"], item["send_attempt_count"] });
            // The text from a .fatal file gives an exception with Fatal set, and that flag is kept
            // in the stored error text.
            Assert.Contains("Fatal: True", (string)item["error"]);

            // The same code again reaches DefaultMaximumSendAttempts (1): FAILED, and business support is mailed.
            MoveLastAttemptBack(queueId, 61);
            TIFQueueProcessor.ProcessQueue();
            // This text again has no code, so it gets the same trailing code as before. The count
            // is not reset: attempt 1 from the resend meets the maximum of 1, and the item becomes
            // FAILED.
            Answer(queueId, ".error", "Backend down");
            TIFQueueProcessor.ProcessQueue();

            Assert.Equal("FAILED", Item(queueId)["status_code"]);
            string mail = LastMail();
            Assert.StartsWith("From: tifqueue@example.test\nTo: business@example.test\nUser: ESS\nSubject: Fronta zpráv zablokována - Skupina 10\n\n", mail);
            // The body lists the item's columns as "name: value" lines.
            Assert.Contains("\ntif_queue_id: " + queueId + "\ngroup_identifier: GCCID=10\n", mail);
            Assert.Contains("\nerror_code: ESSK_TIF_INVOCATIONBACKENDEXCEPTION\n", mail);
        }
    }
}
