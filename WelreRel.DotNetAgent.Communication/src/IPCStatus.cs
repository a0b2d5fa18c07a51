/*
 * Marks a connect as first or repeated; Connect(param, status) only logs it.
 */
namespace WelreRel.DotNetAgent.Communication
{
    public enum IPCStatus
    {
        IPCConnect,
        IPCReconnect
    }
}
