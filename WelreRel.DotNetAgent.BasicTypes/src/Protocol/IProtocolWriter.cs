/*
 * Writes the implementer's output to a TextWriter.
 */
using System.IO;

namespace WelreRel.DotNetAgent.BasicTypes.Protocol
{
    public interface IProtocolWriter
    {
        void Write(TextWriter writer);
    }
}
