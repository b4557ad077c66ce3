/*
 * Starts the stand-ins for the maker's licence, trial and update servers on 127.0.0.1 and prints
 * the environment variables that point the program at them, until Enter is pressed.
 * Arguments: [releases folder for the feed (default: an empty folder)] [trial minutes allowed].
 */
using System;
using System.IO;
using FeedServer;
using LicenseServer;
using TrialServer;

namespace StandInServers
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string releases = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("brirotix-releases").FullName;
            int minutesAllowed = args.Length > 1 ? int.Parse(args[1]) : 0;
            using (var license = new LicenseServerStandIn())
            using (var trial = new TrialServerStandIn(minutesAllowed))
            using (var feed = new ReleaseFeedServer(releases))
            {
                Console.WriteLine("BRIROTIX_LICENSE_SERVER=" + license.RestBaseAddress);
                Console.WriteLine("BRIROTIX_TRIAL_SERVER=" + trial.BaseAddress);
                Console.WriteLine("BRIROTIX_UPDATE_FEED=" + feed.BaseAddress + "/feed/");
                Console.WriteLine("Releases folder: " + releases + ". Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
