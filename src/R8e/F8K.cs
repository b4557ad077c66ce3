using d4oB;
using Helpers;
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using W4oF;
using x4Aw;

namespace R8e
{
    public static class F8K
    {
        private static readonly R4AV Log = new R4AV("X622Y");

        /// <summary>
        /// Error statuses arrive as a WebException. When it carries an HTTP response, that response
        /// is returned so callers can inspect the status and the body.
        /// </summary>
        public static async Task<HttpWebResponse> H8q(this HttpWebRequest request)
        {
            try
            {
                WebResponse responseObject = await request.GetResponseAsync();
                HttpWebResponse response;
                // A non-HTTP response is thrown here, then logged and rethrown by the general
                // catch below.
                if(!(responseObject is HttpWebResponse willBeHttpWebResponse))
                {
                    throw new Exception("Response is invalid type (" + responseObject?.GetType().FullName + ")");
                }
                else
                {
                    response = willBeHttpWebResponse;
                }

                return response;
            }
            catch (WebException webException)
            {
                Log.r43X($"Request ({request.T8T()}) failed. exception: {webException}", false);

                if(!(webException.Response is HttpWebResponse x))
                {
                    Log.r43X("Unable to parse request body, response is invalid type (" + webException.Response?.GetType().FullName + ")", false);
                    throw;
                }
                // A bad request becomes M4oH instead of being returned. This throw is not caught
                // by the sibling catch below.
                if (x.StatusCode == HttpStatusCode.BadRequest)
                {
                    Log.r43X($"Request (" + request.T8T() + ") sent invalid request payload", false);
                    throw new M4oH(webException);
                }

                return x;
            }
            catch(Exception unexpectedEx)
            {
                Log.r43X($"Unexpected exception: {unexpectedEx}", false);
                throw;
            }
        }

        /// <summary>
        /// ContentType and ContentLength must be set before GetRequestStream, because the headers
        /// are fixed once the stream is open. The length is the byte count of the ASCII-encoded
        /// JSON.
        /// </summary>
        public static void d8l(this HttpWebRequest request, object payload)
        {
            string json = payload.ToJson();
            byte[] bytes = new System.Text.ASCIIEncoding().GetBytes(json);
            request.ContentType = "application/json";
            request.ContentLength = bytes.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }
        }

        public static string T8T(this HttpWebRequest request)
        {
            var fullName = $"{request.Method}: {request.Address}";
            return fullName;
        }

        /// <summary>
        /// Any 2xx status counts, for example 204. a8c accepts only 200.
        /// </summary>
        public static bool B8Y(this HttpStatusCode status)
        {
            return (int)status >= 200 && (int)status <= 299;
        }

        public static bool B82(this HttpStatusCode status)
        {
            return (int)status >= 500 && (int)status <= 599;
        }

        public static bool k8Z(this HttpWebResponse response)
        {
            return response.StatusCode.B8Y();
        }

        public static bool m8O(this f4ov response)
        {
            return response.c4oQ.B8Y();
        }

        public static bool a8c(this HttpStatusCode status)
        {
            return status == HttpStatusCode.OK;
        }

        public static bool h8g(this HttpWebResponse response)
        {
            return response.StatusCode.a8c();
        }

        public static bool l8R(this f4ov response)
        {
            return response.c4oQ.a8c();
        }

        public static bool S8n(this f4ov response)
        {
            return response.c4oQ.B82();
        }


        /// <summary>
        /// Disposing the reader also closes the response stream.
        /// </summary>
        public static async Task<string> n8A(this HttpWebResponse response)
        {
            try
            {
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream))
                {
                    return await reader.ReadToEndAsync();
                }
            }catch(Exception ex)
            {
                Log.y43a("8L7UQ", ex);
                throw;
            }
        }
    }
}
