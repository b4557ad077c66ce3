using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using JPE0;
using mPNH;
using vTm;
using WPNp;

namespace WebTools {
    public static class WebUtils {
        private static readonly NPEL Log = new NPEL("X622Y");

        public static async Task<HttpWebResponse> GetHttpResponseAsync(this HttpWebRequest req) {
            try {
                var response = await req.GetResponseAsync();
                var httpResponse = response as HttpWebResponse;
                // A null response also fails this check and is reported with an empty type name;
                // this throw is logged by the general catch below and rethrown.
                if (!(response is HttpWebResponse))
                    throw new Exception("Response is invalid type (" + response?.GetType().FullName + ")");
                return httpResponse;
            } catch (WebException failure) {
                Log.NPEr($"Request ({req.Describe()}) failed. exception: {failure}");
                // Failures with no HTTP response, such as connection errors, are rethrown
                // unchanged with their original stack.
                if (!(failure.Response is HttpWebResponse response)) {
                    Log.NPEr("Unable to parse request body, response is invalid type (" + failure.Response?.GetType().FullName + ")");
                    throw;
                }
                // Only 400 becomes VPNx; any other error status is returned like a normal
                // response, so callers must check it with IsSuccess or IsServerError.
                if (response.StatusCode == HttpStatusCode.BadRequest) {
                    Log.NPEr("Request (" + req.Describe() + ") sent invalid request payload");
                    throw new VPNx(failure);
                }
                return response;
            } catch (Exception ex) {
                Log.NPEr($"Unexpected exception: {ex}");
                throw;
            }
        }

        public static void WriteJsonBody(this HttpWebRequest req, object data) {
            var serialized = RTl.ETo(data);
            var encoding = new ASCIIEncoding();
            var buf = encoding.GetBytes(serialized);
            // Content type and length must be set before GetRequestStream is called. ASCII gives
            // one byte per character, so the length equals the character count.
            req.ContentType = "application/json";
            req.ContentLength = buf.Length;
            using (var stream = req.GetRequestStream()) {
                stream.Write(buf, 0, buf.Length);
            }
        }

        public static string Describe(this HttpWebRequest a) => $"{a.Method}: {a.Address}";

        /// <summary>
        /// Inclusive range: 204 is a success, 199 and 300 are not.
        /// </summary>
        public static bool IsSuccess(this HttpStatusCode code) => (int) code >= 200 && (int) code <= 299;        // 200-299 Success
        public static bool IsServerError(this HttpStatusCode code) => (int) code >= 500 && (int) code <= 599;

        public static bool IsSuccess(this HttpWebResponse response) => response.StatusCode.IsSuccess();
        public static bool IsSuccess(this aPNE response) => response.sPNf.IsSuccess();

        public static bool IsOk(this HttpStatusCode code) => code == HttpStatusCode.OK;

        public static bool IsOk(this HttpWebResponse response) => response.StatusCode.IsOk();
        public static bool IsOk(this aPNE response) => response.sPNf.IsOk();

        public static bool IsServerError(this aPNE response) => response.sPNf.IsServerError();

        public static async Task<string> ReadBodyAsync(this HttpWebResponse response) {
            try {
                // Disposing the reader also closes the response stream; disposing the response
                // itself is left to the caller.
                using (var stream = response.GetResponseStream()) {
                    using (var reader = new StreamReader(stream)) {
                        return await reader.ReadToEndAsync();
                    }
                }
            } catch (Exception e) {
                Log.NPEh("8L7UQ", e);
                throw;
            }
        }
    }
}
