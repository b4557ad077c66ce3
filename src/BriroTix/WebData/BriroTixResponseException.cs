using System;
using System.Net;

namespace BriroTix.WebData
{
	class BriroTixResponseException : Exception {
		private string errorMessage;
		private WebException requestException;

		public string ErrorMessage {
			get { return errorMessage; }
			set { errorMessage = value; }
		}

		public WebException RequestException {
			get { return requestException; }
			set { requestException = value; }
		}

		/// <summary>
		/// Base Message stays the default; the text is kept only in ErrorMessage. The WebException
		/// overload keeps the exception as InnerException and leaves RequestException null.
		/// </summary>
		public BriroTixResponseException (string errorMessage)
		{
			ErrorMessage = errorMessage;
		}

		public BriroTixResponseException (WebException ex) : base ("Request fatal error", ex)
		{
		}
	}
}
