// The library's short example, playing its callers: given an XML request file, it enqueues it as
// an application would; then, as the scheduler does, it runs one ProcessQueue pass; then it prints
// the queue log as the admin screen lists it.
// Usage: QueueExample.exe [request.xml group entityId ESSK_GROUP|ESSK_SUBJECT serviceSystem serviceName serviceVersion]
using System;
using System.Data;
using System.Xml;

namespace TIFQueueProcessor.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                var request = new XmlDocument();
                request.Load(args[0]);
                var entityType = (TIFEntityType)Enum.Parse(typeof(TIFEntityType), args[3]);
                int queueId = TIFQueueProcessor.EnqueueMessage(args[1], args[4], args[5], args[6], "Request " + args[0], Int32.Parse(args[2]), entityType, request, "QueueExample");
                Console.WriteLine("Enqueued item {0}", queueId);
            }

            TIFQueueProcessor.ProcessQueue();

            foreach (DataRow row in DbAccess.GetTifQueue(0).Rows)
                Console.WriteLine("{0} {1} {2} ({3}) attempts: {4} {5}", row["tif_queue_id"], row["status_code"],
                    row["group_identifier"], row["skupina_nazev"], row["send_attempt_count"], row["error_description"]);
        }
    }
}
