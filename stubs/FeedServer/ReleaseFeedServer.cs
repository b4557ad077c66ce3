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
using System.Xml.Linq;
using LoopbackServer;

namespace FeedServer
{
    public sealed class ReleaseFeedServer : LoopbackHttpServer
    {
        private readonly string releasesFolder;

        public ReleaseFeedServer(string releasesFolder)
        {
            this.releasesFolder = releasesFolder;
        }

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

        protected override (int Status, string ContentType, string Body) Answer(HttpListenerRequest request) =>
            (200, "application/rss+xml", BuildFeed());
    }
}
