/*
 * Maps the XML text "no" and "yes" to No and Yes during XML serialization.
 */
using System.Xml.Serialization;

namespace TXml
{
    public enum YesNo
    {
        [XmlEnum("no")] No = 0,
        [XmlEnum("yes")] Yes = 1
    }
}
