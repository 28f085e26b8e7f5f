using System.Xml;

namespace TXml {
    internal sealed class TXmlServerStatus : TXmlMessage {
        public int Id;
        public string Connected;
        public bool Recover;
        public string Text;

        protected override void ProcessAttribute(XmlReader xr) {
            switch(xr.Name) {
                case "id":
                    // Throws FormatException when the id is not an integer, and that aborts the
                    // whole message.
                    Id = xr.ReadContentAsInt();
                    break;
                case "connected":
                    Connected = xr.ReadContentAsString();
                    break;
                case "recover":
                    Recover = xr.ReadContentAsBoolean();
                    break;
            }
        }

        /// <summary>
        /// Text inside the status element is read whole as its description.
        /// </summary>
        protected override void ProcessText(XmlReader xr) {
            Text = xr.ReadContentAsString();
        }
    }
}
