using L3Q;
using NbIo;
using oJ4;
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BriroTix.WebData;

namespace BriroTixWu
{
	public static class NetUtils
	{
		private static readonly bbIE logger = new bbIE ("MPY9C");
		private static readonly Random noCacheRandom = new Random ();

		private static WebRequest CreateRequest (string url)
		{
			// Random.Next excludes the upper bound, so nocache runs from 1 to 99999, making
			// repeated URLs differ.
			int num = noCacheRandom.Next (1, 100000);
			StringBuilder sb = new StringBuilder (url);
			// Any '?' in the URL selects "&". For example "a?b=1" becomes "a?b=1&nocache=42", and
			// "a" becomes "a?nocache=42".
			sb.Append (!url.Contains ("?") ? "?" : "&");
			sb.Append (string.Format ("nocache={0}", num));
			return System.Net.WebRequest.Create (sb.ToString ());
		}

		public static async Task<T> SendRequestAsync<T> (string url, string method = "GET", object body = null) where T : BaseResponse
		{
			var request = (HttpWebRequest) CreateRequest (url);
			request.Method = method;

			try
			{
				// T3y.b3G runs on the thread pool.
				if (body != null)
					await Task.Run (() =>
					{
						T3y.b3G (request, body);
					});

				using (var response = await T3y.W3F (request))
				{
					// Kept as the result if the body is empty or fails to parse as T, so callers
					// always get an instance.
					T t_data = Activator.CreateInstance<T> ();
					string text = await T3y.r3L (response);
					logger.LbI2 ("FFZ41", text);

					bool isConvertErr = false;
					BaseResponse.ErrorData t_error = null;
					// When T3y.J3T is false, the body is also parsed as ErrorData. It is still
					// parsed as T below.
					if (!T3y.J3T (response))
					{
						logger.LbIO ("WWGYU", string.Format ("Failed for:  {0}, Status code: {1}", T3y.R3k (request), response.StatusCode));

						if (!string.IsNullOrEmpty (text))
						{
							try
							{
								t_error = CJ0.jJ2<BaseResponse.ErrorData> (text);
							}
							catch (Exception ex)
							{
								logger.jbIh ("Y4QU4", string.Format ("Ex: {0}. Text: {1}", ex, text));
								isConvertErr = true;
							}
						}
					}

					if (!string.IsNullOrEmpty (text))
					{
						try
						{
							t_data = CJ0.jJ2<T> (text);
						}
						catch (Exception ex)
						{
							logger.jbIh ("FX4D4", string.Format ("Ex: {0}. Text: {1}", ex, text));
							isConvertErr = true;
						}
					}

					// A parse failure on a response where T3y.J3T is true is reported as 500. For
					// example, 200 with a non-JSON body gives InternalServerError.
					if (isConvertErr)
						t_data.StatusCode = T3y.J3T (response) ? HttpStatusCode.InternalServerError : response.StatusCode;
					else
						t_data.StatusCode = response.StatusCode;

					t_data.Error = t_error;

					return t_data;
				}
			}
			catch (WebException e)
			{
				WebExceptionStatus statusCode = e.Status;
				// These statuses, ProtocolError among them, return a T with IsConnectivityError
				// set and StatusCode left at 0 instead of throwing. All other statuses rethrow.
				if (statusCode == WebExceptionStatus.Success || statusCode == WebExceptionStatus.NameResolutionFailure ||
					statusCode == WebExceptionStatus.ConnectFailure || statusCode == WebExceptionStatus.ReceiveFailure ||
					statusCode == WebExceptionStatus.SendFailure || statusCode == WebExceptionStatus.PipelineFailure ||
					statusCode == WebExceptionStatus.RequestCanceled || statusCode == WebExceptionStatus.ProtocolError ||
					statusCode == WebExceptionStatus.Timeout || statusCode == WebExceptionStatus.ProxyNameResolutionFailure ||
					statusCode == WebExceptionStatus.UnknownError)
				{
					logger.LbIO("SWKBH", string.Format("Request {0} failed, connectivity error status: {1}, exception: {2}",
						T3y.R3k (request), e.Status, e));
					T result = Activator.CreateInstance<T> ();
					result.IsConnectivityError = true;
					return result;
				}
				else
				{
					logger.jbIh("VTWSK", string.Format("Request {0} failed. ex: {1}", T3y.R3k (request), e));
					throw;
				}
			}
		}
	}
}
