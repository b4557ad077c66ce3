using System.Net;
using System.Threading.Tasks;
using BriroTix.Web;
using BriroTix.Web.Errors;
using BriroTix.Web.Models;

namespace BriroTix.Trial {
    public static class TrialApi {
        private static readonly Logging.AppLogger Logger = new Logging.AppLogger("KMO41");

        /// <summary>
        /// An HTTP error status makes GetResponseAsync throw a WebException. A body with success
        /// false throws RequestException holding the raw text.
        /// </summary>
        public static async Task<System.DateTime> GetRegisterTimeAsync(string computerId) {
            Logger.Info("Sending request to service.example to get the trial register time");
            var request =
                (HttpWebRequest) HttpWebRequest.Create(
                    $"https://service.example/wp-json/brirotix/v1/trial/computer/{computerId}/register-time");

            request.UserAgent = UserAgentProvider.GetUserAgent();
            using var response = await request.GetResponseAsync();
            using var stream = response.GetResponseStream();
            using var sr = new System.IO.StreamReader(stream);
            var responseString = await sr.ReadToEndAsync();
            Logger.InfoCodeString("SAHGS", responseString);

            var result = ApiResult<string>.Parse(responseString);
            Logger.InfoCodeString("6A396", $"{result.Success},{result.Data}");
            if (!result.Success) {
                throw new RequestException(responseString);
            }

            // Parsed with the current culture, and a null Data throws here.
            var date = System.DateTime.Parse(result.Data);
            return date;
        }
    }
}
