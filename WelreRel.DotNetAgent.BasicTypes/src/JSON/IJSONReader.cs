/*
 * Fills the implementing object from a JSON string.
 */
namespace WelreRel.DotNetAgent.BasicTypes.JSON
{
    public interface IJSONReader
    {
        void ReadJSON(string json);
    }
}
