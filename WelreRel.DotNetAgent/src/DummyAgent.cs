namespace WelreRel.DotNetAgent
{
    /// <summary>
    /// The agent that sends nothing.
    /// </summary>
    public class DummyAgent : DotNetAgent
    {
    }
}
