using System.IO;
using System.Xml.Serialization;

namespace CALLAREL.NetCdf.Common.Helpers
{
    /// <summary>
    /// Base of the generated NcML types: reads an instance back from its XML text.
    /// </summary>
    public class CommonSerializer<T>
    {
        public static T Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
