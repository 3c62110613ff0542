// Stand-in for the online licence server, which no network here reaches. It always refuses:
// HTTP 403 with status "key_required" for an empty key, else "invalid". No key, date or setting
// makes it accept.
using System.Text.Json;

namespace Crestron.SimplSharp.Net.Https
{
    internal static class LicenceServer
    {
        public static HttpsClientResponse Answer(HttpsClientRequest request)
        {
            string key = JsonDocument.Parse(request.ContentString).RootElement.GetProperty("key").GetString();
            string status = string.IsNullOrEmpty(key) ? "key_required" : "invalid";
            return new HttpsClientResponse { Code = 403, ContentString = "{\"ok\":false,\"status\":\"" + status + "\"}" };
        }
    }
}
