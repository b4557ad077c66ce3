using System;
using System.Net;

namespace BriroTix.Web.Errors {
    class RequestException : Exception {
        private string _responseText;
        private WebException _webException;

        public string GetResponseText() {
            return _responseText;
        }

        public void SetResponseText(string value) {
            _responseText = value;
        }

        public WebException GetWebException() {
            return _webException;
        }

        public void SetWebException(WebException value) {
            _webException = value;
        }

        /// <summary>
        /// This constructor keeps the default Message. GetWebException returns null unless
        /// SetWebException is called.
        /// </summary>
        public RequestException(string responseText) {
            SetResponseText(responseText);
        }

        public RequestException(WebException webException) : base("Request fatal error", webException) {
            SetWebException(webException);
        }
    }
}
