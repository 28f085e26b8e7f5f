/*
 * Base class for messages read from an XmlReader: InternalParse walks one element and passes
 * attributes, child elements and text to virtual hooks that subclasses override to fill their
 * fields. The static Process and ProcessArray helpers create a message per element and hand it to
 * a callback. Each helper leaves the reader just past the element it consumed, so the caller can
 * go on reading siblings.
 */
using System;
using System.Globalization;
using System.Xml;

namespace TXml {
    internal class TXmlMessage {
        /// <summary>
        /// Tried in order; the time-only forms yield the current date, since DateTimeStyles.None
        /// does not set NoCurrentDateDefault.
        /// </summary>
        static readonly string[] dateTimeFormats = new string[] {
            "dd.MM.yyyy HH:mm:ss.fff",
            "HH:mm:ss.fff",
            "dd.MM.yyyy HH:mm:ss",
            "HH:mm:ss"
        };

        static readonly DateTimeFormatInfo dateTimeFormatInfo = DateTimeFormatInfo.InvariantInfo;

        protected virtual void ProcessAttribute(XmlReader xr) { }

        /// <summary>
        /// Overrides must move the reader past the element, or the parse loop sees the same node
        /// forever.
        /// </summary>
        protected virtual void ProcessElement(XmlReader xr) {
            xr.Skip();
        }

        protected virtual void ProcessText(XmlReader xr) {
            xr.Read();
        }

        private static void UnknownNodeType(XmlReader xr) {
            if(xr.EOF)
                throw new FormatException("Unexpected end of XML stream");
            throw new FormatException("Unsupported XmlNodeType - " + xr.NodeType);
        }

        protected void InternalParse(XmlReader xr) {
            // Read before the attributes are visited, because a reader sitting on an attribute no
            // longer reports the element as empty.
            bool ee = xr.IsEmptyElement;
            if(xr.MoveToFirstAttribute()) {
                ProcessAttribute(xr);
                while(xr.MoveToNextAttribute()) {
                    ProcessAttribute(xr);
                }
            }
            // Leaves the attributes for the first node after the start tag; for an empty element
            // that is already past the element, so returning is correct.
            xr.Read();
            if(ee)
                return;
            while(true) {
                switch(xr.NodeType) {
                    case XmlNodeType.Element:
                        ProcessElement(xr);
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        ProcessText(xr);
                        break;
                    case XmlNodeType.Comment:
                    case XmlNodeType.Whitespace:
                        xr.Read();
                        break;
                    case XmlNodeType.EndElement:
                        // Consumes this element's own end tag, since nested elements are consumed
                        // by ProcessElement.
                        xr.Read();
                        return;
                    default:
                        // Processing instructions, end of stream and other node kinds raise
                        // FormatException.
                        UnknownNodeType(xr);
                        break;
                }
            }
        }

        public static void Process<T>(XmlReader xr, Action<T> handler) where T : TXmlMessage, new() {
            if(handler == null) {
                xr.Skip();
            } else {
                T m = new T();
                m.InternalParse(xr);
                handler(m);
            }
        }

        public static void ProcessArray<T>(XmlReader xr, Action<T> handler, string eName, Action onDone = null) where T : TXmlMessage, new() {
            // A null handler or an empty element skips the whole element, and onDone is not
            // called.
            if(handler == null || xr.IsEmptyElement) {
                xr.Skip();
            } else {
                xr.Read();
                while(true) {
                    switch(xr.NodeType) {
                        case XmlNodeType.Element:
                            if(xr.Name == eName) {
                                T m = new T();
                                m.InternalParse(xr);
                                handler(m);
                            } else {
                                xr.Skip();
                            }
                            break;
                        case XmlNodeType.Comment:
                        case XmlNodeType.Whitespace:
                            xr.Read();
                            break;
                        case XmlNodeType.EndElement:
                            // onDone runs after every matching child has reached the handler and
                            // before the end tag is consumed.
                            if(onDone != null)
                                onDone();
                            xr.Read();
                            return;
                        default:
                            UnknownNodeType(xr);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue for null or unmatched input; for example, 10:15:30.250 matches
        /// the second format.
        /// </summary>
        public static DateTime ParseDateTime(string str) {
            DateTime dt;
            return DateTime.TryParseExact(
                str,
                dateTimeFormats,
                dateTimeFormatInfo,
                DateTimeStyles.None,
                out dt) ? dt : DateTime.MinValue;
        }
    }
}
