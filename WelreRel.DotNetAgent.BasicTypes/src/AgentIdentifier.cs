/*
 * Carries an agent's process, thread, unique id and name, plus an operation name and a raw byte
 * payload, as a data contract for serialization. IDotNetAgentService.SendAgentId receives it in
 * that form.
 */
using System;
using System.Linq;
using System.Text;
using WelreRel.DotNetAgent.BasicTypes;
using System.Runtime.Serialization;

namespace WelreRel.DotNetAgent.BasicTypes
{
     [DataContract]
     public class AgentIdentifier : IAgentIdentifier
     {
        [DataMember]
        public Int32 ProcessId { get; set; }

        [DataMember]
        public Int32 ThreadId { get; set; }

        [DataMember]
        public Byte[] Data { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public Guid AgentUniqueId { get; set; }

        [DataMember]
        public string Name { get; set; }


        /// <summary>
        /// Resets only the per-call fields. ProcessId, ThreadId and Name stay as they were, so the
        /// same identifier can be reused for the next operation.
        /// </summary>
        public void Clear()
        {
            Data = null;
            Operation = string.Empty;
            AgentUniqueId = Guid.Empty;
        }

        /// <summary>
        /// The format is ProcessId:ThreadId:Data, joined with colons in that order, with Data in
        /// base 64.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // When Data is null, Append gets a null string and adds nothing, so the text ends in a
            // colon, e.g. "1234:7:". With Data {1,2,3} it becomes "1234:7:AQID".
            sb.Append(ProcessId.ToString()).Append(":").Append(ThreadId.ToString()).Append(":").Append(Data != null ? Convert.ToBase64String(Data) : null);
            return sb.ToString();
        }
     }
   
}
