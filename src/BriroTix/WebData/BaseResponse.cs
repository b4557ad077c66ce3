using System.Net;
using System.Text.Json.Serialization;

namespace BriroTix.WebData
{
	/// <summary>
	/// StatusCode, Error and IsConnectivityError are excluded from JSON. NetUtils.SendRequestAsync
	/// fills them after parsing.
	/// </summary>
	public class BaseResponse
	{
		private System.Net.HttpStatusCode statusCode;
		private ErrorData error;
		private bool isConnectivityError;
		private string warningCode;

		[JsonIgnore]
		public HttpStatusCode StatusCode {
			get { return statusCode; }
			set { this.statusCode = value; }
		}

		[JsonIgnore]
		public ErrorData Error {
			get { return error; }
			set { this.error = value; }
		}

		[JsonIgnore]
		public bool IsConnectivityError {
			get { return isConnectivityError; }
			set { this.isConnectivityError = value; }
		}

		/// <summary>
		/// The only member here read from the body, under "warning_code".
		/// </summary>
		[JsonPropertyName ("warning_code")]
		public string WarningCode {
			get { return warningCode; }
			set { this.warningCode = value; }
		}

		public override string ToString ()
		{
			return string.Format ("BaseResponse:{0},{1},{2}", StatusCode, IsConnectivityError, Error);
		}

		/// <summary>
		/// Filled from the body of responses for which T3y.J3T is false.
		/// </summary>
		public class ErrorData
		{
			private string code;
			private string message;

			public string Code {
				get { return code; }
				set { code = value; }
			}

			public string Message {
				get { return message; }
				set { this.message = value; }
			}

			public override string ToString ()
			{
				return "ErrorData:" + Code + "," + Message;
			}
		}
	}
}
