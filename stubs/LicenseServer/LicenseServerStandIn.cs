/*
 * Stand-in for the maker's licence servers, which can't be had here: the licence REST API that
 * BriroTix.Licensing.LicenseServerClient calls (computer register/state/unregister/reset-computers,
 * login sessions) and the older key API that BriroTix.Licensing.ActivationCalls calls
 * (admin-ajax.php lskey_* actions). It knows no licence key, so it refuses every request in the
 * form each client reads as a refusal: the computer is not registered, the key is not found, no
 * login session can be started. It listens on 127.0.0.1 only; point LicenseServerClient.BaseAddress
 * at RestBaseAddress and ActivationCalls.BaseAddress at BaseAddress.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LicenseServer
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public LicenseServerStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }

        public string BaseAddress => $"http://127.0.0.1:{Port}";

        public string RestBaseAddress => BaseAddress + "/wp-json/app/v1";

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var (status, contentType, body) = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private static (int, string, string) Answer(string method, string path)
        {
            const string json = "application/json";
            if (path.EndsWith("/admin-ajax.php"))
                return (200, "text/plain", "(BriroTixActivationFailed)License key not found");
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

        public void Dispose() => listener.Close();
    }
}
