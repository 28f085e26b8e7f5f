/*
 * Sends every message to the program log and keeps only the error messages in a buffer. WasError
 * and ToString report just the errors collected since this object was created.
 */
using System.Text;

namespace TaldaNix.Connector.Manager {
    internal sealed class MiniLog {
        /// <summary>
        /// 30 * 24 = 720 characters is the longest error text that ToString returns before it adds
        /// "...".
        /// </summary>
        private const int errorsMaxLen = 30 * 24;
        private readonly StringBuilder errors = new StringBuilder();

        public bool WasError { get { return errors.Length != 0; } }
        public void PutInfo(string text) {
            Program.Log.Put(text);
        }
        public void PutError(string text) {
            Program.Log.Put(text);
            errors.AppendLine();
            errors.Append(text);
        }
        public override string ToString() {
            if(errors.Length > errorsMaxLen) {
                // This cuts the buffer itself, so errors added later are dropped at the next call.
                errors.Length = errorsMaxLen;
                errors.Append("...");
            }
            return errors.ToString();
        }
    } // class MiniLog
} // namespace TaldaNix.Connector.Manager
