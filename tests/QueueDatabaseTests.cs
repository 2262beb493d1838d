using Xunit;

namespace TIFQueueProcessor.Tests
{
    public class QueueDatabaseTests : QueueTestBase
    {
        [Fact]
        public void EnqueueMessageStoresWaitingItem()
        {
            Execute("INSERT INTO mnozinovy_subjekt VALUES (10, 'Skupina 10')");

            int queueId = Enqueue("GCCID=10", 10);

            var details = DbAccess.GetMessageDetails(queueId);
            Assert.Equal("GCCID=10", details["group_identifier"]);
            Assert.Equal("ESSK_GROUP", details["entity_type_code"]);
            Assert.Equal("WAITING", Item(queueId)["status_code"]);
            Assert.Equal("<request><group>GCCID=10</group></request>", DbAccess.GetWaitingMessages().Rows[0]["REQUEST"]);
        }
    }
}
