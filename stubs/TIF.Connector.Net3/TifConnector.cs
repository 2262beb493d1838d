// Stand-in for the TIF middleware's client library (TIF.Connector.Net3), which these machines lack:
// a folder transport with only the members that TIFQueueProcessor calls. The config file,
// <tif exchangeFolder="..." />, names the exchange folder. Send writes <msgid>.request there;
// whoever plays the backend answers with <msgid>.response, or with <msgid>.error (<msgid>.fatal
// for a fatal one), whose text becomes an InvocationBackendException.
using System;
using System.IO;
using System.Xml.Linq;

namespace TIF.Connector.Net3
{
    public class InvocationClientFactory
    {
        public static InvocationClientFactory NewInstance() => new InvocationClientFactory();

        public InvocationClient NewInvocationClient(string configFileName)
        {
            // A relative config path is taken from the program's folder, where its .config lies.
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFileName);
            string folder = XDocument.Load(configPath).Root.Attribute("exchangeFolder").Value;
            Directory.CreateDirectory(folder);
            return new InvocationClient { ExchangeFolder = folder };
        }
    }

    public class InvocationClient
    {
        public string ExchangeFolder { get; internal set; }
    }

    public class InvocationBackendException : Exception
    {
        public InvocationBackendException(string message, bool fatal) : base(message)
        {
            Fatal = fatal;
        }

        public bool Fatal { get; }
    }

    public class Invocation
    {
        private InvocationClient mClient;
        private string mServiceSystem, mServiceName, mServiceVersion, mRequest, mResponse;

        public string RequestUUID { get; set; }
        public string MessageID { get; private set; }

        public static Invocation Create(InvocationClient client, string serviceSystem, string serviceName, string serviceVersion)
        {
            return new Invocation { mClient = client, mServiceSystem = serviceSystem, mServiceName = serviceName, mServiceVersion = serviceVersion };
        }

        public string GenerateAndSetRequestUUID() => RequestUUID = Guid.NewGuid().ToString();

        public void SetRequest(string request) => mRequest = request;

        public void Send()
        {
            string msgId = Guid.NewGuid().ToString("N");
            new XElement("request",
                new XAttribute("serviceSystem", mServiceSystem), new XAttribute("serviceName", mServiceName),
                new XAttribute("serviceVersion", mServiceVersion), new XAttribute("uuid", RequestUUID),
                mRequest).Save(FileOf(msgId, ".request"));
            MessageID = msgId;
        }

        public bool Receive(string msgId)
        {
            foreach (bool fatal in new[] { false, true })
            {
                string errorFile = FileOf(msgId, fatal ? ".fatal" : ".error");
                if (File.Exists(errorFile))
                    throw new InvocationBackendException(File.ReadAllText(errorFile), fatal);
            }

            string responseFile = FileOf(msgId, ".response");
            if (!File.Exists(responseFile))
                return false;

            mResponse = File.ReadAllText(responseFile);
            return true;
        }

        public string GetResponseString() => mResponse;

        private string FileOf(string msgId, string extension) => Path.Combine(mClient.ExchangeFolder, msgId + extension);
    }
}
