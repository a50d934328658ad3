/*
 * Holds an operation's outcome as an error flag, an optional exception and a message, defaulting
 * to success with an empty message.
 */
using System;

namespace RensaRex {
    public class LockResult {
        public bool IsError { get; set; }
        public Exception Exception { get; set; }
        public string ErrorMessage { get; set; }

        public LockResult() {
            IsError = false;
            Exception = null;
            ErrorMessage = string.Empty;
        }
        /// <summary>
        /// The success argument is stored inverted, so passing true gives IsError false.
        /// </summary>
        public LockResult(bool success, Exception ex, string message) {
            IsError = !success;
            Exception = ex;
            ErrorMessage = message;
        }
    }
}
