using System;
using System.Net;
using System.Threading.Tasks;

namespace BriroTix.Licensing
{
	/// <summary>
	/// Licence endpoints. Key and computer id go URL-escaped in the query string, and null is sent
	/// as an empty value.
	/// </summary>
	public static class ActivationCalls
	{
		private static readonly Logging.AppLogger logger = new Logging.AppLogger ("2GHEV");

		public static async Task<BriroTixActivationResponse> CheckKey (string productKey, string computerId)
		{
			// The null fallback is needed because Uri.EscapeDataString throws on null.
			string url = "https://license-server.example/wp-admin/admin-ajax.php?action=lskey_check_key&key=" + Uri.EscapeDataString (productKey ?? string.Empty) + "&computer_id=" + Uri.EscapeDataString (computerId ?? string.Empty);
			var request = (HttpWebRequest) WebRequest.Create (url);
			// HttpWebRequest throws WebException for HTTP error statuses. That exception is not
			// caught here and reaches the caller.
			using (var response = await request.GetResponseAsync ())
			{
				using (var str = response.GetResponseStream ())
				{
					using (var reader = new System.IO.StreamReader (str))
					{
						string text = await reader.ReadToEndAsync ();
						// Only the exact body "Success" counts as success. Text with the failure
						// marker returns the remaining text as ErrorMessage, and any other body
						// returns null.
						if (text == "Success")
						{
							return new BriroTixActivationResponse () { IsSuccess = true };
						}
						else if (text.Contains ("(BriroTixActivationFailed)"))
						{
							return new BriroTixActivationResponse () { ErrorMessage = text.Replace ("(BriroTixActivationFailed)", string.Empty) };
						}
						return null;
					}
				}
			}
		}

		/// <summary>
		/// Returns before the request finishes, and the callbacks run in the continuation.
		/// onSuccess and onError are invoked without a null check; onFailure may be null.
		/// </summary>
		public static void UnregisterKey (Action onSuccess, Action<string> onFailure, Action<string> onError)
		{
			// Key and computer id are read from settings when this is called.
			var request = (HttpWebRequest) WebRequest.Create ("https://license-server.example/wp-admin/admin-ajax.php?action=lskey_unregister_key&key=" + Uri.EscapeDataString (BriroTix.Settings.Instance.Activation.LicenseKey ?? string.Empty) + "&computer_id=" + Uri.EscapeDataString (BriroTix.Settings.Instance.Activation.ComputerId ?? string.Empty));
			request.Method = "POST";
			request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

			// GetResult rethrows any request failure inside the try, so network and HTTP errors
			// reach onError.
			var awaiter = request.GetResponseAsync ().GetAwaiter ();
			awaiter.OnCompleted (() =>
			{
				try
				{
					using (var response = (HttpWebResponse) awaiter.GetResult ())
					{
						using (var responseStream = response.GetResponseStream ())
						{
							using (var streamReader = new System.IO.StreamReader (responseStream))
							{
								// Any other body, including an empty one, goes to onFailure.
								string errorText = streamReader.ReadToEnd ();
								if (errorText == "Success")
								{
									onSuccess.Invoke ();
								}
								else
								{
									logger.ErrorCodeData("DSM50", errorText);
									onFailure?.Invoke (errorText);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					logger.ErrorCodeData ("52DSZ", ex.Message);
					onError.Invoke (ex.Message);
				}
			});
		}

		/// <summary>
		/// Same flow as UnregisterKey with an explicit key and id. Here onError may also be null,
		/// and only onSuccess must be set.
		/// </summary>
		public static void ResetKey (string licenseKey, string computerId, Action onSuccess, Action<string> onFailure, Action<string> onError)
		{
			var request = (HttpWebRequest) WebRequest.Create ("https://license-server.example/wp-admin/admin-ajax.php?action=lskey_reset_key&key=" + Uri.EscapeDataString (licenseKey ?? string.Empty) + "&computer_id=" + Uri.EscapeDataString (computerId ?? string.Empty));
			request.Method = "POST";
			request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

			var awaiter = request.GetResponseAsync ().GetAwaiter ();
			awaiter.OnCompleted (() =>
			{
				try
				{
					using (var response = (HttpWebResponse) awaiter.GetResult ())
					{
						using (var responseStream = response.GetResponseStream ())
						{
							using (var streamReader = new System.IO.StreamReader (responseStream))
							{
								string errorText = streamReader.ReadToEnd ();
								if (errorText == "Success")
								{
									onSuccess.Invoke ();
								}
								else
								{
									logger.ErrorCodeData("G4VQ1", errorText);
									onFailure?.Invoke (errorText);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					logger.WarnCodeData ("5YN3M", ex.Message);
					onError?.Invoke (ex.Message);
				}
			});
		}
	}
}
