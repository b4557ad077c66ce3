using System;

namespace BriroTix.Errors
{
    class CustomException : Exception
    {
        private string originalMessage;

        public string OriginalMessage
        {
            get { return originalMessage; }
            set { originalMessage = value; }
        }

        /// <summary>
        /// Keeps the given text in OriginalMessage, not in the base exception's Message.
        /// </summary>
        public CustomException(string message) { OriginalMessage = message; }
    }
}
