/*
 * Parses a message element whose only read attribute, usecredit, becomes true only when its value
 * is exactly "yes".
 */
using System.Xml;

namespace TXml {
    internal sealed class OpMask : TXmlMessage {
        public bool UseCredit;

        protected override void ProcessAttribute(XmlReader xr) {
            if(xr.Name == "usecredit")
                UseCredit = xr.ReadContentAsString() == "yes";
        }

        public void Parse(XmlReader xr) {
            InternalParse(xr);
        }
    }
}
