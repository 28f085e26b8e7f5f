/*
 * Exception type that carries only a message string.
 */
using System;

namespace TXml {
    internal sealed class TXmlConnectorException : Exception {
        public TXmlConnectorException(string message) : base(message) { }
    }
}
