/*
 * Treats two agent identifiers as equal when both their process id and thread id match, so
 * collections can match them by those two ids.
 */
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes;

namespace DotAgentService
{
    internal class AgentIdEqualityComparer : EqualityComparer<AgentIdentifier>
    {
        public override bool Equals(AgentIdentifier x, AgentIdentifier y)
        {
            return x.ProcessId == y.ProcessId && x.ThreadId == y.ThreadId;
        }

        public override int GetHashCode(AgentIdentifier obj)
        {
            return obj.GetHashCode ();
        }
    }
}
