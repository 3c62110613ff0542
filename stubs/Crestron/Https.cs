// Stand-in for the host SDK's HTTPS client (Crestron Home is not available here). No network
// reaches the licence server, so each request goes to LicenceServer, the server's stand-in.
using System;
using System.Threading;

namespace Crestron.SimplSharp.Net.Https
{
    public enum RequestType { Post }
    public enum ContentSource { ContentString }
    public enum HTTPS_CALLBACK_ERROR { COMPLETED }

    // Every request goes to the licence server's stand-in, which reads only the content, so the
    // address and headers are not kept.
    public sealed class UrlParser
    {
        public void Parse(string url) { }
    }

    public sealed class HttpsHeaders
    {
        public void SetHeaderValue(string name, string value) { }
    }

    public sealed class HttpsClientRequest
    {
        public UrlParser Url { get; } = new UrlParser();
        public HttpsHeaders Header { get; } = new HttpsHeaders();
        public RequestType RequestType { get; set; }
        public ContentSource ContentSource { get; set; }
        public string ContentString { get; set; }
    }

    public sealed class HttpsClientResponse
    {
        public int Code { get; set; }
        public string ContentString { get; set; }
    }

    public sealed class HttpsClient
    {
        public enum DISPATCHASYNC_ERROR { NO_ERROR }

        public bool TimeoutEnabled { get; set; }
        public int Timeout { get; set; }
        public bool PeerVerification { get; set; }
        public bool HostVerification { get; set; }
        public bool AllowAutoRedirect { get; set; }

        // Answers later on a thread-pool thread, as the host's client does.
        public DISPATCHASYNC_ERROR DispatchAsync(HttpsClientRequest request, Action<HttpsClientResponse, HTTPS_CALLBACK_ERROR> callback)
        {
            ThreadPool.QueueUserWorkItem(_ => callback(LicenceServer.Answer(request), HTTPS_CALLBACK_ERROR.COMPLETED));
            return DISPATCHASYNC_ERROR.NO_ERROR;
        }
    }
}
