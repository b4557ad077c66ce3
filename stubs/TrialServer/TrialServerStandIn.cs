/*
 * Stand-in for the maker's trial server, which can't be had here. It answers the register-time
 * call that TrialRegistration2.TrialRegistrationClient makes: the first call for a computer id
 * records the current time as that computer's registration time, and every call returns the
 * recorded time, so a trial can't be restarted by asking again. MinutesAllowed is the length of
 * the minutes trial it grants; it offers no promotion. It listens on 127.0.0.1 only; point
 * TrialRegistrationClient.BaseAddress at BaseAddress.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using LoopbackServer;

namespace TrialServer
{
    public sealed class TrialServerStandIn : LoopbackHttpServer
    {
        private static readonly Regex RegisterTimePath = new Regex("^/trial/computer/([^/]+)/register-time$");
        private readonly ConcurrentDictionary<string, DateTime> registrations = new ConcurrentDictionary<string, DateTime>();

        public TrialServerStandIn(int minutesAllowed = 0)
        {
            MinutesAllowed = minutesAllowed;
        }

        public int MinutesAllowed { get; }

        protected override (int Status, string ContentType, string Body) Answer(HttpListenerRequest request)
        {
            var match = RegisterTimePath.Match(request.Url.AbsolutePath);
            if (!match.Success)
                return (404, "application/json", "{\"code\":\"not_found\",\"message\":\"Not found\"}");
            var registered = registrations.GetOrAdd(match.Groups[1].Value, _ => DateTime.UtcNow);
            return (200, "application/json", "{\"register_time\":\"" + registered.ToString("o", CultureInfo.InvariantCulture) +
                "\",\"promotion_available\":false,\"promotion_discount\":0,\"product_id\":0,\"minutes_allowed\":" + MinutesAllowed + "}");
        }
    }
}
