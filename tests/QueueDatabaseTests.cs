/*
 * These tests call DbAccess and the processor's status calls directly against the database,
 * without sending anything. They check that an enqueued item is stored as waiting, that
 * reprocessing and success release items, and that only one item per group is offered. They also
 * cover the log's joins and status filter, message details, whether a group is busy, and new error
 * types. Every status change goes through DbAccess.SetResponse instead of a processing pass.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace TIFQueueProcessor.Tests
{
    public class QueueDatabaseTests : QueueTestBase
    {
        /// <summary>
        /// DataRow looks a column name up case-insensitively when there is no exact match, so the
        /// upper-case name finds PostgreSQL's lower-case column. Convert is needed because the id
        /// does not come back as an int.
        /// </summary>
        private static int[] WaitingIds() =>
            DbAccess.GetWaitingMessages().AsEnumerable().Select(r => Convert.ToInt32(r["TIF_QUEUE_ID"])).ToArray();

        /// <summary>
        /// Changes status the way processing records a result: no response, the text "error of
        /// &lt;id&gt;", the current time, the user "tests" and, optionally, an error type id.
        /// </summary>
        private static void SetStatus(int queueId, TIFQueueStatus status, int? errorId = null) =>
            DbAccess.SetResponse(queueId, status, null, "error of " + queueId, DateTime.Now, "tests", errorId);

        [Fact]
        public void EnqueueMessageStoresWaitingItem()
        {
            int queueId = Enqueue("GCCID=10", 10);

            var details = DbAccess.GetMessageDetails(queueId);
            Assert.Equal("GCCID=10", details["group_identifier"]);
            Assert.Equal("ESSK_GROUP", details["entity_type_code"]);
            Assert.Equal("WAITING", Item(queueId)["status_code"]);
            Assert.Equal("<request><group>GCCID=10</group></request>", Item(queueId)["request"]);
        }

        [Fact]
        public void SetQueueForReprocessingMakesFailedItemWaitingAgain()
        {
            int queueId = Enqueue("GCCID=10");
            // A nonzero count and a last attempt are set first, so the reset done by reprocessing
            // can be seen.
            Execute("UPDATE tif_queue SET send_attempt_count = 3, last_send_attempt = now() WHERE tif_queue_id = @p0", queueId);
            SetStatus(queueId, TIFQueueStatus.FAILED);
            // A FAILED item is not offered for sending.
            Assert.Empty(WaitingIds());

            TIFQueueProcessor.SetQueueForReprocessing(queueId);

            Assert.Equal("WAITING", Item(queueId)["status_code"]);
            Assert.Equal(0m, Item(queueId)["send_attempt_count"]);
            Assert.Equal(new[] { queueId }, WaitingIds());
        }

        [Fact]
        public void SetQueueStateToSuccessReleasesNextItemOfGroup()
        {
            int first = Enqueue("GCCID=10"), second = Enqueue("GCCID=10");
            // While the first item of the group is unfinished, the second one is held back.
            Assert.Equal(new[] { first }, WaitingIds());

            TIFQueueProcessor.SetQueueStateToSuccess(first);

            Assert.Equal("SUCCESS", Item(first)["status_code"]);
            Assert.Equal(new[] { second }, WaitingIds());
        }

        [Fact]
        public void GetWaitingMessagesReturnsOnlyOldestUnfinishedItemOfEachGroup()
        {
            // Group G holds a finished item, a failed item and a third item behind them; group H
            // holds two waiting items.
            int done = Enqueue("G"), failed = Enqueue("G"), blocked = Enqueue("G");
            int older = Enqueue("H"), newer = Enqueue("H");
            SetStatus(done, TIFQueueStatus.SUCCESS);
            SetStatus(failed, TIFQueueStatus.FAILED);

            // G offers nothing: SUCCESS is skipped, but the FAILED item is its oldest unfinished
            // one and blocks the item behind it. H offers only its older item.
            Assert.Equal(new[] { older }, WaitingIds());

            SetStatus(failed, TIFQueueStatus.WAITING);
            // Across groups, ids come back in ascending order, so failed (enqueued earlier) comes
            // before older.
            Assert.Equal(new[] { failed, older }, WaitingIds());
        }

        [Fact]
        public void GetTifQueueListsLogNewestFirstAndFiltersByStatus()
        {
            Execute("INSERT INTO mnozinovy_subjekt VALUES (10, 'Skupina 10'); INSERT INTO zakladni_subjekt VALUES (20, 'Subjekt 20')");
            // The base class does not truncate tif_cis_error, so each run needs a fresh, unique
            // code.
            int errorId = DbAccess.CreateNewTIFErrorType("ESSK_TEST_LOG_" + Guid.NewGuid().ToString("N"), 3, 5, "Popis chyby");
            int failed = Enqueue("GCCID=10", 20, TIFEntityType.ESSK_SUBJECT), waiting = Enqueue("GCCID=10", 10);
            Enqueue("GCCID=99");
            SetStatus(failed, TIFQueueStatus.FAILED, errorId);
            SetStatus(waiting, TIFQueueStatus.WAITING, errorId);

            // Status id 0 lists every status. Only the two items whose state was set appear, so
            // the untouched GCCID=99 item is missing, and the newest comes first.
            var log = DbAccess.GetTifQueue(0);

            Assert.Equal(new[] { waiting, failed }, log.AsEnumerable().Select(r => Convert.ToInt32(r["tif_queue_id"])));
            // In row 1 (the failed subject item), subjekt_nazev follows entity id 20, while
            // skupina_nazev shows Skupina 10, the same as for the group item with identifier
            // GCCID=10.
            Assert.Equal(new object[] { "FAILED", "ESSK_SUBJECT", "Subjekt 20", "Skupina 10", "Popis chyby" },
                new[] { "status_code", "entity_type_code", "subjekt_nazev", "skupina_nazev", "error_description" }.Select(c => log.Rows[1][c]));
            // The waiting row carries the same error id, yet its error_description comes back
            // null.
            Assert.Equal(DBNull.Value, log.Rows[0]["error_description"]);

            // The FAILED status id is looked up by its code rather than assumed.
            var failedStatusId = DbAccess.GetTifQueueStatuses().AsEnumerable().Single(r => (string)r["code"] == "FAILED")["tif_queue_status_id"];
            var filtered = DbAccess.GetTifQueue(Convert.ToInt32(failedStatusId));
            Assert.Equal(failed, Convert.ToInt32(filtered.Rows.Cast<DataRow>().Single()["tif_queue_id"]));
        }

        [Fact]
        public void GetMessageDetailsNamesGroupOrSubjectAndError()
        {
            // Group 10 and subject 10 get different names, so Nazev shows which table was used.
            Execute("INSERT INTO mnozinovy_subjekt VALUES (10, 'Skupina 10'); INSERT INTO zakladni_subjekt VALUES (10, 'Subjekt 10')");
            int errorId = DbAccess.CreateNewTIFErrorType("ESSK_TEST_DETAILS_" + Guid.NewGuid().ToString("N"), 3, 5, "Popis chyby");
            int groupItem = Enqueue("GCCID=10", 10), subjectItem = Enqueue("GCCID=10", 10, TIFEntityType.ESSK_SUBJECT);
            SetStatus(subjectItem, TIFQueueStatus.FAILED, errorId);

            Assert.Equal("Skupina 10", DbAccess.GetMessageDetails(groupItem)["Nazev"]);
            var details = DbAccess.GetMessageDetails(subjectItem);
            Assert.Equal("Subjekt 10", details["Nazev"]);
            Assert.StartsWith("ESSK_TEST_DETAILS_", (string)details["error_code"]);
            Assert.Equal("Popis chyby", details["error_code_description"]);
            // An unknown id gives null rather than an exception.
            Assert.Null(DbAccess.GetMessageDetails(subjectItem + 1000));
        }

        [Fact]
        public void GetStateForGroupIdentifierTellsWhetherGroupIsBusy()
        {
            // The result is 0 for a group with no unfinished item and 1 once an item is waiting;
            // success brings it back to 0.
            Assert.Equal(0, DbAccess.GetStateForGroupIdentifier("G"));
            int queueId = Enqueue("G");
            Assert.Equal(1, DbAccess.GetStateForGroupIdentifier("G"));
            SetStatus(queueId, TIFQueueStatus.SUCCESS);
            Assert.Equal(0, DbAccess.GetStateForGroupIdentifier("G"));
        }

        [Fact]
        public void CreateNewTIFErrorTypeIsListed()
        {
            string code = "ESSK_TEST_NEW_" + Guid.NewGuid().ToString("N");

            int errorId = DbAccess.CreateNewTIFErrorType(code, 4, 30, "Nova chyba");

            var row = DbAccess.GetTifCISErrors().AsEnumerable().Single(r => (string)r["ERROR_CODE"] == code);
            // The id comes back as decimal and the counts as short, so the expected values are
            // cast to match.
            Assert.Equal(new object[] { (decimal)errorId, "Nova chyba", (short)4, (short)30 },
                new[] { "TIF_CIS_ERROR_ID", "DESCRIPTION", "MAX_SEND_ATTEMP", "SEND_TIME" }.Select(c => row[c]));
        }
    }
}
