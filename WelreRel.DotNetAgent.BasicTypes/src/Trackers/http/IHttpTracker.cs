/*
 * Adds the HTTP request to a tracker, while the response is exposed untyped, as object.
 */
using WelreRel.DotNetAgent.BasicTypes.Http;

namespace WelreRel.DotNetAgent.BasicTypes.Trackers.http
{
    public interface IHttpTracker:ITracker
    {
        IHttpRequest HttpRequest { get; }

        object HttpResponse { get;}
    }
}
