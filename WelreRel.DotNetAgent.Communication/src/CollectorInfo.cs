/*
 * Holds a collector host and port, set once by the constructor; the setters are private, so
 * neither value changes afterwards.
 */
using WelreRel.DotNetAgent.BasicTypes;

namespace WelreRel.DotNetAgent.Communication
{
    public class CollectorInfo : ICollectorInfo
    {
        public CollectorInfo(string host,int port) 
        {
            Host = host;
            Port = port;
        }

        #region ICollectorInfo Members

        public string Host
        {
            get;
            private set;
        }

        public int Port
        {
            get;
           private set ;
        }

        #endregion

    }
}
