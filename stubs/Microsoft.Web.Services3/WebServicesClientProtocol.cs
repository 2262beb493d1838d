// Stand-in for WSE 3.0 (Microsoft.Web.Services3), which NuGet does not serve: only the types that
// TIFQueueProcessor's mail proxy calls. When the policy holds a UsernameOverTransportAssertion,
// each SOAP message gets a wsse:Security header carrying the client's UsernameToken.
using System.Collections.ObjectModel;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3.Security.Tokens
{
    public enum PasswordOption
    {
        SendPlainText
    }

    public class UsernameToken
    {
        public UsernameToken(string username, string password, PasswordOption passwordOption)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }
    }
}

namespace Microsoft.Web.Services3.Design
{
    public abstract class PolicyAssertion
    {
    }

    public class UsernameOverTransportAssertion : PolicyAssertion
    {
    }

    public class Policy
    {
        public Collection<PolicyAssertion> Assertions { get; } = new Collection<PolicyAssertion>();
    }
}

namespace Microsoft.Web.Services3
{
    public class WebServicesClientProtocol : SoapHttpClientProtocol
    {
        private const string WsseNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string PasswordTextType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";

        private UsernameToken mToken;
        private Policy mPolicy;

        public void SetClientCredential(UsernameToken token) => mToken = token;

        public void SetPolicy(Policy policy) => mPolicy = policy;

        protected override XmlWriter GetWriterForMessage(SoapClientMessage message, int bufferSize)
        {
            if (mToken != null && mPolicy != null && mPolicy.Assertions.OfType<UsernameOverTransportAssertion>().Any())
            {
                var doc = new XmlDocument();
                // This header holds only Username and a plain-text Password. WSE 3.0 itself also
                // puts a wsu:Timestamp in the header and a Nonce and Created in the token, and it
                // adds WS-Addressing headers.
                XmlElement security = doc.CreateElement("wsse", "Security", WsseNamespace);
                XmlNode token = security.AppendChild(doc.CreateElement("wsse", "UsernameToken", WsseNamespace));
                token.AppendChild(doc.CreateElement("wsse", "Username", WsseNamespace)).InnerText = mToken.Username;
                var password = (XmlElement)token.AppendChild(doc.CreateElement("wsse", "Password", WsseNamespace));
                password.SetAttribute("Type", PasswordTextType);
                password.InnerText = mToken.Password;
                message.Headers.Add(new SoapUnknownHeader { Element = security });
            }

            return base.GetWriterForMessage(message, bufferSize);
        }
    }
}
