/*
 * The trial server's register-time call that TrialModeManager makes: the first registration time
 * of this computer id, with the promotion and minutes-trial data sent with it.
 */
using System.Threading.Tasks;
using BriroTix.Web.Requests;
using TrialModels;

namespace TrialRegistration2
{
    public static class TrialRegistrationClient
    {
        /// <summary>Base address of the trial server; BRIROTIX_TRIAL_SERVER or a test points it at a local stand-in.</summary>
        public static string BaseAddress { get; set; } = System.Environment.GetEnvironmentVariable("BRIROTIX_TRIAL_SERVER") ?? "https://service.example/wp-json/brirotix/v1";

        /// <summary>
        /// HTTP error statuses and connection failures come back in the response (StatusCode,
        /// Error, IsConnectivityError) rather than as exceptions.
        /// </summary>
        public static Task<RegisterTimeResponse> GetRegisterTimeAsync(string computerId)
        {
            return ApiClient.SendRequestAsync<RegisterTimeResponse>($"{BaseAddress}/trial/computer/{computerId}/register-time");
        }
    }
}
