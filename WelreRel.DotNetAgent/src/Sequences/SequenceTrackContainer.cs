/*
 * Declares a class with no members, so nothing is stored or computed here.
 */
namespace WelreRel.DotNetAgent.Sequences
{
	public class SequenceTrackContainer
	{
	}
}
