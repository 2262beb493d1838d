using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TIFQueueProcessor.Tests
{
    /// <summary>
    /// Each test starts on an empty queue, with the mail service stand-in listening and the test
    /// playing the database's other users and the TIF backend.
    /// </summary>
    public abstract class QueueTestBase
    {
        protected const string MailFolder = "/tmp/tifqueue-tests/mail";
        protected const string ExchangeFolder = "/tmp/tifqueue-tests/exchange";

        static QueueTestBase()
        {
            new MailServer.MailServer(ConfigurationManager.AppSettings["MailService_Url"], MailFolder);
        }

        protected QueueTestBase()
        {
            Execute("TRUNCATE tif_queue, mnozinovy_subjekt, zakladni_subjekt");
        }

        protected static void Execute(string sql, params object[] values)
        {
            using (var conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["TIFQueue.ConnectionString"].ConnectionString))
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, values[i]);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        protected static int Enqueue(string group, int entityId = 1, TIFEntityType entityType = TIFEntityType.ESSK_GROUP)
        {
            var xml = new XmlDocument();
            xml.LoadXml("<request><group>" + group + "</group></request>");
            return TIFQueueProcessor.EnqueueMessage(group, "CIS", "UpdateGroup", "1.0", "Request of " + group, entityId, entityType, xml, "tests");
        }

        protected static System.Data.DataRow Item(int queueId) =>
            DbAccess.GetTifQueue(0).Select("tif_queue_id = " + queueId).Single();

        protected static string LastMail() =>
            File.ReadAllText(Directory.GetFiles(MailFolder).OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Last());
    }
}
