/*
 * Joins a protocol, a host or domain, an optional port and a query string into one URL string. The
 * constructor builds it once, and the private setter keeps it fixed after that.
 */
using System.Linq;
using System.Text;

namespace WelreRel.DotNetAgent.Communication
{
    public class AgentUrlBuilder
    {
        public AgentUrlBuilder(string protocol, string host, int port, string queryString)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(protocol).Append("://").Append(host).Append(":").Append(port.ToString()).Append(queryString);
            this.Url = sb.ToString();
        }


        public AgentUrlBuilder(string protocol, string domain,string queryString)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(protocol).Append("://").Append(domain).Append(queryString);
            this.Url = sb.ToString();
        }

        public string Url
        {
            get;
            private set;
        }
    }
}
