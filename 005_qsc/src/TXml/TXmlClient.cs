/*
 * Reads a client record from its id and remove attributes and a type child element, and skips any
 * other children.
 */
using System.Xml;

namespace TXml {
    internal sealed class TXmlClient : TXmlMessage {
        public string Id;
        public bool Remove;
        public string Type;

        protected override void ProcessAttribute(XmlReader xr) {
            switch(xr.Name) {
                case "id":
                    Id = xr.ReadContentAsString();
                    break;
                case "remove":
                    // remove is read as an XML Schema boolean, so true, false, 1 and 0 are
                    // accepted and any other value throws.
                    Remove = xr.ReadContentAsBoolean();
                    break;
            }
        }

        protected override void ProcessElement(XmlReader xr) {
            switch(xr.Name) {
                case "type":
                    Type = xr.ReadElementContentAsString();
                    break;
                default:
                    xr.Skip();
                    break;
            }
        }
    }
}
