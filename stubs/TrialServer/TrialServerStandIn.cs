/*
 * Stand-in for the maker's trial server, which can't be had here. It answers the register-time
 * call that BriroTix.Trial.TrialApi makes: the first call for a computer id records the current
 * time as that computer's registration time, and every call returns the recorded time, so a trial
 * can't be restarted by asking again. MinutesAllowed is the length of the minutes trial it grants;
 * it offers no promotion. It listens on 127.0.0.1 only; point TrialApi.BaseAddress at BaseAddress.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TrialServer
{
    public sealed class TrialServerStandIn : IDisposable
    {
        private static readonly Regex RegisterTimePath = new Regex("^/trial/computer/([^/]+)/register-time$");
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, DateTime> registrations = new ConcurrentDictionary<string, DateTime>();

        public TrialServerStandIn(int minutesAllowed = 0)
        {
            MinutesAllowed = minutesAllowed;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }

        public int MinutesAllowed { get; }

        public string BaseAddress => $"http://127.0.0.1:{Port}";

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var match = RegisterTimePath.Match(context.Request.Url.AbsolutePath);
                string body;
                if (match.Success)
                {
                    var registered = registrations.GetOrAdd(match.Groups[1].Value, _ => DateTime.UtcNow);
                    body = "{\"register_time\":\"" + registered.ToString("o", CultureInfo.InvariantCulture) +
                           "\",\"promotion_available\":false,\"promotion_discount\":0,\"product_id\":0,\"minutes_allowed\":" + MinutesAllowed + "}";
                }
                else
                {
                    context.Response.StatusCode = 404;
                    body = "{\"code\":\"not_found\",\"message\":\"Not found\"}";
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
