/*
 * Wraps either a Uri or a bare path string as an IHttpRequest. With a Uri, RawUrl holds its
 * absolute URI.
 */
namespace WelreRel.DotNetAgent.Trackers
{
    using WelreRel.DotNetAgent.BasicTypes.Http;
    using System;

    public class HttpRequestAdaptor : IHttpRequest
    {
        private Uri url;

        private string rawUrl = string.Empty;

        public HttpRequestAdaptor(System.Uri url)
        {
            // A null url throws here before either field is set.
            rawUrl = url.AbsoluteUri;
            this.url = url;
        }

        public HttpRequestAdaptor(string urlPath)
        {
            // Only RawUrl is set, and Url stays null for path-based requests.
            rawUrl = urlPath;
        }

        public string RawUrl
        {
            get
            {
                return rawUrl;
            }
            private set
            {
                rawUrl = value;
            }
        }

        public Uri Url
        {
            get
            {
                return url;
            }
            private set
            {
                url = value;
            }
        }
    }
}
