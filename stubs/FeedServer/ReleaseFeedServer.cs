/*
 * Stand-in for the maker's update server, which can't be had here. It serves the RSS release feed
 * that AppLifecycle.AppController.CheckForUpdatesAsync reads, built from a folder of release entries:
 * one file per release, named after the release title (the version, e.g. "2.5.0" or "2.6.0-beta"),
 * holding "node=value" lines (download_link, download_arm64) that become the item's child nodes.
 * Items are listed newest first, as the check expects. It listens on 127.0.0.1 only.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FeedServer
{
    public sealed class ReleaseFeedServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string releasesFolder;

        public ReleaseFeedServer(string releasesFolder)
        {
            this.releasesFolder = releasesFolder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }

        public string BaseAddress => $"http://127.0.0.1:{Port}/";

        public string BuildFeed()
        {
            var items = Directory.GetFiles(releasesFolder)
                .Select(path => new { Title = Path.GetFileName(path), Lines = File.ReadAllLines(path) })
                .OrderByDescending(entry => Version.Parse(entry.Title.Split('-')[0]))
                .Select(entry => new XElement("item", new XElement("title", entry.Title),
                    entry.Lines.Where(line => line.Contains('='))
                        .Select(line => new XElement(line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim()))));
            return new XDocument(new XElement("rss", new XElement("channel", items))).ToString();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = Encoding.UTF8.GetBytes(BuildFeed());
                context.Response.ContentType = "application/rss+xml";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
