/*
 * Reads a board record from its id attribute and its name and market child elements; a market that
 * is not an integer throws.
 */
using System.Xml;

namespace TXml {
    internal sealed class TXmlBoard : TXmlMessage {
        public string Id;
        public string Name;
        public int Market;

        protected override void ProcessAttribute(XmlReader xr) {
            if(xr.Name == "id")
                Id = xr.ReadContentAsString();
        }

        protected override void ProcessElement(XmlReader xr) {
            switch(xr.Name) {
                case "name":
                    Name = xr.ReadElementContentAsString();
                    break;
                case "market":
                    Market = xr.ReadElementContentAsInt();
                    break;
                default:
                    // Skipping unknown children moves the base parse loop past them.
                    xr.Skip();
                    break;
            }
        }
    }
}
