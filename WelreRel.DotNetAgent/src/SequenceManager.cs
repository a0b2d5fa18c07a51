/*
 * Holds one sequence reference behind ISequenceManager, with a plain settable property and no
 * logic around reading or replacing it.
 */
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.Sequences;

namespace WelreRel.DotNetAgent
{
	public class SequenceManager : ISequenceManager
	{
		public ISequence CurrentSequence {
			get;
			set;
		}
	}
}
