using System.Net;
using System.Text.Json.Serialization;

namespace BriroTix.Web.Responses {
    /// <summary>
    /// Only WarningCode maps to JSON, as "warning_code". System.Text.Json ignores the other
    /// properties, and ApiClient fills them after parsing.
    /// </summary>
    public class BaseResponse {
        private System.Net.HttpStatusCode _statusCode;
        private BaseResponse.ErrorData _error;
        private bool _isConnectivityError;
        private string _warningCode;

        [JsonIgnore]
        public System.Net.HttpStatusCode StatusCode {
            get => _statusCode;
            set => _statusCode = value;
        }

        [JsonIgnore]
        public BaseResponse.ErrorData Error {
            get => _error;
            set => _error = value;
        }

        [JsonIgnore]
        public bool IsConnectivityError {
            get => _isConnectivityError;
            set => _isConnectivityError = value;
        }

        [JsonPropertyName("warning_code")]
        public string WarningCode {
            get => _warningCode;
            set => _warningCode = value;
        }

        public override string ToString() {
            return $"BaseResponse:{StatusCode},{IsConnectivityError},{Error}";
        }

        /// <summary>
        /// Code is exposed through methods rather than a property, so System.Text.Json neither
        /// reads nor writes it. Only Message is bound.
        /// </summary>
        public class ErrorData {
            private string _code;
            private string _message;

            public string GetCode() {
                return _code;
            }

            public void SetCode(string value) {
                _code = value;
            }

            public string Message {
                get => _message;
                set => _message = value;
            }

            public override string ToString() {
                return "ErrorData:" + GetCode() + "," + Message;
            }
        }
    }
}
