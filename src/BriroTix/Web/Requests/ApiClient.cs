using System;
using System.Net;
using System.Text;
using BriroTix.WebData;
using Helpers;
using HttpWebExtensions;

namespace BriroTix.Web.Requests {
    public static class ApiClient {
        private static readonly Logging.AppLogger Logger = new Logging.AppLogger("MPY9C");
        private static readonly Random NoCacheRandom = new Random();

        /// <summary>
        /// Returns a TResponse for every HTTP status and for the listed connection failures. Any
        /// other WebException status is rethrown.
        /// </summary>
        public static async System.Threading.Tasks.Task<TResponse> SendRequestAsync<TResponse>(string url, string method = "GET", object body = null)
            where TResponse : BaseResponse {
            var request = (HttpWebRequest) CreateRequest(url);
            request.Method = method;
            request.UserAgent = UserAgentProvider.GetUserAgent();

            if (body != null) {
                // The body is written on a thread-pool thread, and the call waits before sending.
                await System.Threading.Tasks.Task.Run(() => HttpExtensions.WriteJsonBody(request, body));
            }

            try {
                using var response = await HttpExtensions.SendAsync(request);

                // A blank or unparsable body still yields an instance that carries StatusCode.
                var data = Activator.CreateInstance<TResponse>();

                var responseString = await HttpExtensions.ReadBodyAsync(response);
                Logger.InfoCodeString("FFZ41", responseString);

                var parseFailed = false;
                BaseResponse.ErrorData errorData = null;
                // On this branch the body is parsed as ErrorData and then parsed again below as
                // TResponse.
                if (!HttpExtensions.IsSuccessResponse(response)) {
                    Logger.WarnCodeData("WWGYU",
                        $"Failed for:  {HttpExtensions.DescribeRequest(request)}, Status code: {response.StatusCode}");
                    if (!string.IsNullOrEmpty(responseString)) {
                        try {
                            errorData = JsonExtensions.FromJson<BaseResponse.ErrorData>(responseString);
                        }
                        catch (Exception ex) {
                            Logger.ErrorCodeData("Y4QU4", $"Ex: {ex}. Text: {responseString}");
                            parseFailed = true;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(responseString)) {
                    try {
                        data = JsonExtensions.FromJson<TResponse>(responseString);
                    }
                    catch (Exception ex) {
                        Logger.ErrorCodeData("FX4D4", $"Ex: {ex}. Text: {responseString}");
                        parseFailed = true;
                    }
                }

                if (parseFailed) {
                    // When k8Z is true but parsing failed, the result is reported as 500 so it
                    // does not pass as success. For example, a 200 with bad JSON becomes 500, and
                    // a 404 with bad JSON stays 404.
                    data.StatusCode = HttpExtensions.IsSuccessResponse(response) ? HttpStatusCode.InternalServerError : response.StatusCode;
                }
                else {
                    data.StatusCode = response.StatusCode;
                }

                data.Error = errorData;

                return data;
            }
            catch (WebException ex) {
                // Success and ProtocolError also land here. The result has IsConnectivityError
                // true, a StatusCode of 0 and a null Error.
                switch (ex.Status) {
                    case WebExceptionStatus.Success:
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.PipelineFailure:
                    case WebExceptionStatus.RequestCanceled:
                    case WebExceptionStatus.ProtocolError:
                    case WebExceptionStatus.Timeout:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                    case WebExceptionStatus.UnknownError:
                        Logger.WarnCodeData("SWKBH",
                            $"Request {HttpExtensions.DescribeRequest(request)} failed, connectivity error status: {ex.Status}, exception: {ex}");
                        var errorData = Activator.CreateInstance<TResponse>();
                        errorData.IsConnectivityError = true;

                        return errorData;
                    default:
                        Logger.ErrorCodeData("VTWSK", $"Request {HttpExtensions.DescribeRequest(request)} failed. ex: {ex}");
                        throw;
                }
            }
        }

        private static System.Net.WebRequest CreateRequest(string url) {
            // Next returns a value from 1 to 99999. For example, "/a" becomes "/a?nocache=4821"
            // and "/a?x=1" becomes "/a?x=1&nocache=4821".
            int noCacheValue;
            lock (NoCacheRandom) {
                noCacheValue = NoCacheRandom.Next(1, 100000);
            }

            var sb = new StringBuilder(url);
            sb.Append(!url.Contains("?") ? "?" : "&");
            sb.Append($"nocache={noCacheValue}");

            return System.Net.WebRequest.Create(sb.ToString());
        }
    }
}
