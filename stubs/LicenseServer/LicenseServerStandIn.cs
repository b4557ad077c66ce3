/*
 * Stand-in for the maker's licence servers, which can't be had here: the licence REST API that
 * BriroTix.Licensing.LicenseServerClient calls (computer register/state/unregister/reset-computers,
 * login sessions). It knows no licence key, so it refuses every request in the form the client
 * reads as a refusal: the computer is not registered, the key is not found, no login session can
 * be started. It listens on 127.0.0.1 only; point LicenseServerClient.BaseAddress at
 * RestBaseAddress.
 */
using System.Net;
using LoopbackServer;

namespace LicenseServer
{
    public sealed class LicenseServerStandIn : LoopbackHttpServer
    {
        public string RestBaseAddress => BaseAddress + "/wp-json/app/v1";

        protected override (int Status, string ContentType, string Body) Answer(HttpListenerRequest request)
        {
            string method = request.HttpMethod, path = request.Url.AbsolutePath;
            const string json = "application/json";
            if (path.Contains("/license/computer/") && path.EndsWith("/register") && method == "POST")
                return (200, json, "{\"registered\":false,\"validation_error_code\":\"license_key_not_found\"}");
            if (path.Contains("/license/computer/") && path.EndsWith("/state") && method == "GET")
                return (200, json, "{\"registered\":false}");
            if (path.Contains("/license/computer/") && method == "POST")
                return (403, json, "{\"code\":\"license_not_found\",\"message\":\"License key not found\"}");
            if (path.EndsWith("/license/user/login/session") && method == "POST")
                return (403, json, "{\"code\":\"login_not_available\",\"message\":\"No login session can be started\"}");
            return (404, json, "{\"code\":\"not_found\",\"message\":\"Not found\"}");
        }
    }
}
