/*
 * Serializes one changed property as a change element with property_name and is_data_breaking
 * children and reads the same shape back; the string LoadXml parses and delegates to the element
 * overload.
 */
using System.Xml.Linq;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
    public class ConfigModelChange : IXmlObject
    {
        public string PropertyName { get; set; }
        public bool   IsAcqBreaking { get; set; }

        public XElement GetXml()
        {
            var xml = new XElement("change");

            xml.Add(new XElement("property_name", PropertyName));
            // IsAcqBreaking is stored under the is_data_breaking element name, which LoadXml reads
            // back.
            XmlHelpers.AddBooleanElement(xml, "is_data_breaking", IsAcqBreaking);

            return xml;
        }

        public void LoadXml(XElement xml)
        {
            PropertyName  = xml.Element("property_name").Value;
            IsAcqBreaking = XmlHelpers.GetBooleanValue(xml, "is_data_breaking");
        }

        public void LoadXml(string xml)
        {
            LoadXml(XElement.Parse(xml));
        }
    }
}
