// Stand-in for the mail web service that TIFQueueProcessor's MailService proxy calls: answers
// SendMail on the URL it is given, stores each mail (sender, recipients, subject, body and the
// user name from the wsse:Security header) as <MailId>.txt in the folder it is given, and returns
// Status and the new MailId. Usage: MailServer.exe http://127.0.0.1:18089/MailService/ /tmp/tifqueue-mail
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace MailServer
{
    public class MailServer
    {
        private const string MailNamespace = "http://schema.example/MailService";
        private const string WsseNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private readonly HttpListener mListener = new HttpListener();
        private readonly string mFolder;
        private int mLastMailId;

        public MailServer(string url, string folder)
        {
            mFolder = folder;
            Directory.CreateDirectory(folder);
            mLastMailId = Directory.GetFiles(folder).Length;
            mListener.Prefixes.Add(url);
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new MailServer(args[0], args[1]);
            Console.WriteLine("Mail service stand-in on {0}, mails in {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = mListener.GetContext();
                var request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlElement mail = (XmlElement)request.GetElementsByTagName("SendMail", MailNamespace)[0];
                string user = request.GetElementsByTagName("Username", WsseNamespace).Cast<XmlNode>().FirstOrDefault()?.InnerText;
                string recipients = String.Join(", ", mail.GetElementsByTagName("Recipient", MailNamespace).Cast<XmlNode>().Select(n => n.InnerText));

                int mailId = Interlocked.Increment(ref mLastMailId);
                File.WriteAllText(Path.Combine(mFolder, mailId + ".txt"), String.Format("From: {0}\nTo: {1}\nUser: {2}\nSubject: {3}\n\n{4}",
                    mail["Sender", MailNamespace]?.InnerText, recipients, user, mail["Subject", MailNamespace]?.InnerText, mail["Body", MailNamespace]?.InnerText));

                byte[] response = Encoding.UTF8.GetBytes(String.Format(
                    "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><SendMailResponse xmlns=\"{0}\">" +
                    "<Status>OK</Status><MailId>{1}</MailId></SendMailResponse></soap:Body></soap:Envelope>", MailNamespace, mailId));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(response, 0, response.Length);
                context.Response.Close();
            }
        }
    }
}
