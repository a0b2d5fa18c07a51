/*
 * Minimal view of an HTTP request: the parsed Uri and the raw URL text.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes.Http
{
    public interface IHttpRequest
    {
        Uri Url { get; }
        string RawUrl { get; }
    }
}
