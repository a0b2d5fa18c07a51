/*
 * Read-only query details: SQL, table, operation and the IsQueryNormal flag.
 */
namespace WelreRel.DotNetAgent.BasicTypes.Trackers.db
{
    public interface IQueryInfo
    {
        string Sql { get; }
        string Table { get; }
        string Operation { get; }
        bool IsQueryNormal { get;}
    }
}
