using System;
using System.Configuration;
using System.Data;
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
            // A static constructor runs once, before the first test of any derived class. The
            // server's background thread ends with the process. Mail numbering continues from the
            // number of files already in the folder.
            new MailServer.MailServer(ConfigurationManager.AppSettings["MailService_Url"], MailFolder);
        }

        protected QueueTestBase()
        {
            // tif_cis_error is not emptied here, so error types pile up across tests.
            Execute("TRUNCATE tif_queue, mnozinovy_subjekt, zakladni_subjekt");
        }

        protected static DataTable Execute(string sql, params object[] values)
        {
            using (var conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["TIFQueue.ConnectionString"].ConnectionString))
            using (var adapter = new NpgsqlDataAdapter(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    adapter.SelectCommand.Parameters.AddWithValue("p" + i, values[i]);
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        protected static int Enqueue(string group, int entityId = 1, TIFEntityType entityType = TIFEntityType.ESSK_GROUP)
        {
            var xml = new XmlDocument();
            xml.LoadXml("<request><group>" + group + "</group></request>");
            // System CIS, service UpdateGroup and version 1.0 are fixed; ProcessQueueTests checks
            // them in the .request file.
            return TIFQueueProcessor.EnqueueMessage(group, "CIS", "UpdateGroup", "1.0", "Request of " + group, entityId, entityType, xml, "tests");
        }

        /// <summary>The queue item's row with its status and error codes.</summary>
        protected static DataRow Item(int queueId) =>
            Execute(@"SELECT q.*, s.code AS status_code, e.error_code FROM tif_queue q
                      JOIN tif_queue_status s ON s.tif_queue_status_id = q.tif_queue_status_id
                      LEFT JOIN tif_cis_error e ON e.tif_cis_error_id = q.tif_cis_error_id
                      WHERE q.tif_queue_id = @p0", queueId).Rows[0];

        /// <summary>
        /// Files are ordered by their numeric name, so 10.txt comes after 9.txt, which plain string
        /// order would not do.
        /// </summary>
        protected static string LastMail() =>
            File.ReadAllText(Directory.GetFiles(MailFolder).OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Last());
    }
}
