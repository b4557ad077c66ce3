/*
 * Extension methods that send an HttpWebRequest, write a JSON body into it, classify HTTP status
 * codes and read a reply body as text. A caller writes the body with WriteJsonBody before
 * SendAsync. SendAsync returns most HTTP error replies instead of throwing, so callers test the
 * outcome with the IsSuccess, IsOk and IsServerError helpers, on the response or on a
 * BaseResponse's StatusCode. Failures are logged through the shared Logger before they are
 * rethrown.
 */
using BriroTix.WebData;
using NetworkErrors;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace HttpWebExtensions
{
	public static class HttpExtensions
	{
		private static readonly Logging.AppLogger Logger = new Logging.AppLogger("X622Y");

		/// <summary>
		/// Non-2xx replies arrive as a WebException. When it carries an HttpWebResponse, that
		/// response is returned: a 404 or 500 comes back for the caller to check, while a 400
		/// becomes NetworkFatalException. A WebException with no HTTP response is rethrown
		/// unchanged.
		/// </summary>
		public static async Task<HttpWebResponse> SendAsync(this HttpWebRequest request)
		{
			try
			{
				WebResponse response = await request.GetResponseAsync();
				HttpWebResponse httpResponse = response as HttpWebResponse;
				if (httpResponse == null)
				{
					throw new Exception("Response is invalid type (" + response?.GetType().FullName + ")");
				}
				return httpResponse;
			}
			catch (WebException ex)
			{
				Logger.ErrorAndNotify(string.Format("Request ({0}) failed. exception: {1}", DescribeRequest(request), ex), false);
				HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
				if (errorResponse == null)
				{
					Logger.ErrorAndNotify("Unable to parse request body, response is invalid type (" + ex.Response?.GetType().FullName + ")", false);
					throw;
				}
				if (errorResponse.StatusCode == HttpStatusCode.BadRequest)
				{
					Logger.ErrorAndNotify("Request (" + DescribeRequest(request) + ") sent invalid request payload", false);
					throw new NetworkFatalException(ex);
				}
				return errorResponse;
			}
			catch (Exception ex)
			{
				Logger.ErrorAndNotify(string.Format("Unexpected exception: {0}", ex), false);
				throw;
			}
		}

		public static void WriteJsonBody(this HttpWebRequest request, object body)
		{
			string str = Helpers.JsonExtensions.ToJson(body);
			byte[] bytes = new ASCIIEncoding().GetBytes(str);
			// HttpWebRequest rejects header changes after the request stream is obtained, so the
			// content type and length are set first. The length is the byte count, which under
			// ASCII is one byte per character.
			request.ContentType = "application/json";
			request.ContentLength = (long)bytes.Length;
			using (Stream requestStream = request.GetRequestStream())
			{
				requestStream.Write(bytes, 0, bytes.Length);
			}
		}

		public static string DescribeRequest(this HttpWebRequest request)
		{
			return string.Format("{0}: {1}", request.Method, request.Address);
		}

		public static bool IsSuccessStatus(this HttpStatusCode status)
		{
			// The range is inclusive: 204 gives true, 300 gives false.
			if (status >= HttpStatusCode.OK)
			{
				return status <= (HttpStatusCode)299;
			}
			return false;
		}

		public static bool IsServerErrorStatus(this HttpStatusCode status)
		{
			if (status >= (HttpStatusCode)500)
			{
				return status <= (HttpStatusCode)599;
			}
			return false;
		}

		public static bool IsSuccessResponse(this HttpWebResponse response)
		{
			return IsSuccessStatus(response.StatusCode);
		}

		public static bool IsSuccessResult(this BaseResponse result)
		{
			return IsSuccessStatus((HttpStatusCode)result.StatusCode);
		}

		public static bool IsOkStatus(this HttpStatusCode status)
		{
			return status == HttpStatusCode.OK;
		}

		public static bool IsOkResponse(this HttpWebResponse response)
		{
			return IsOkStatus(response.StatusCode);
		}

		public static bool IsOkResult(this BaseResponse result)
		{
			return IsOkStatus((HttpStatusCode)result.StatusCode);
		}

		public static bool IsServerErrorResult(this BaseResponse result)
		{
			return IsServerErrorStatus((HttpStatusCode)result.StatusCode);
		}

		public static async Task<string> ReadBodyAsync(this HttpWebResponse response)
		{
			try
			{
				// Disposing the stream here means each response body can be read only once.
				using (Stream stream = response.GetResponseStream())
				{
					using (StreamReader reader = new StreamReader(stream))
					{
						return await reader.ReadToEndAsync();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorCodeException("8L7UQ", ex);
				throw;
			}
		}
	}
}
