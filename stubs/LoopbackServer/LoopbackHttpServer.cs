/*
 * Shared base of the stand-in servers (FeedServer, LicenseServer, TrialServer): an HTTP listener on
 * a free port of 127.0.0.1 that answers each request with the status, content type and body that
 * the stand-in's Answer gives, until it is disposed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LoopbackServer
{
    public abstract class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        protected LoopbackHttpServer()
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

        protected abstract (int Status, string ContentType, string Body) Answer(HttpListenerRequest request);

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var (status, contentType, body) = Answer(context.Request);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
