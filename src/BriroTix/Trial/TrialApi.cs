using System.Threading.Tasks;
using BriroTix.Web.Requests;
using TrialModels;

namespace BriroTix.Trial {
    public static class TrialApi {
        private static readonly Logging.AppLogger Logger = new Logging.AppLogger("KMO41");

        /// <summary>Base address of the trial server; tests point it at a local stand-in.</summary>
        public static string BaseAddress { get; set; } = "https://service.example/wp-json/brirotix/v1";

        /// <summary>
        /// HTTP error statuses and connection failures come back in the response (StatusCode,
        /// Error, IsConnectivityError) rather than as exceptions.
        /// </summary>
        public static async Task<RegisterTimeResponse> GetRegisterTimeAsync(string computerId) {
            Logger.Info("Sending request to the trial server to get the trial register time");
            var result = await ApiClient.SendRequestAsync<RegisterTimeResponse>($"{BaseAddress}/trial/computer/{computerId}/register-time");
            Logger.InfoCodeString("6A396", $"{result.StatusCode},{result.RegisterTime}");
            return result;
        }
    }
}
