/*
 * Holds an agent instance id and stores it as a one-line instance_id=value property file at a
 * fixed path. UpdateAgentInstanceInfo reads the id back from that file when the file exists.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Util;
using System.IO;

namespace WelreRel.DotNetAgent.Communication
{
    [Serializable]
    public class AgentInstanceInfo : IAgentInstanceInfo
    {
        private readonly string fileName;
        public AgentInstanceInfo(string instanceId, string fileName)
        {
            InstanceId = instanceId;
            this.fileName = fileName;

        }

        #region IAgentInstanceInfo Members

        public void SaveAgentInfo()
        {
            // StreamWriter creates or overwrites the file, so only the latest id is kept.
            using (StreamWriter sw = new StreamWriter(fileName))
            {
                sw.WriteLine("{0}={1}", "instance_id", InstanceId);
            }
        }

        public bool IsAgentInfoAvailable
        {
            get { return File.Exists(fileName); }
        }

        public bool UpdateAgentInstanceInfo()
        {
            bool flag = false;
            if (IsAgentInfoAvailable)
            {
                PropertyFileReader reader = PropertyFileReader.ReadFromFile(fileName);
                // A file without the key sets the id to an empty string, and the method still
                // returns true.
                InstanceId = reader.GetStringProperty("instance_id", String.Empty);
                flag = true;
            }
            return flag;
        }
        
        public string InstanceId
        {
            get;
            set;
        }

        #endregion

    }
}
